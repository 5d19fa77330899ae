-- locality.mdb: cities and states by zip code.
CREATE TABLE ZipCodes (Zip TEXT, City TEXT, State TEXT);
