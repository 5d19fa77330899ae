-- vehicles.dat: the year, make and model list.
CREATE TABLE Vehicles_List (VTYPE INT, [YEAR] TEXT, MAKE TEXT, MODEL TEXT);
