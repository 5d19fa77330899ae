-- AutoShop database: employees, customers, vehicles, their history and attached files.
CREATE TABLE Employees (NickName TEXT, Name TEXT, IDNumber TEXT, Password TEXT, Security INT, Status TEXT);
CREATE TABLE Customer (CustID TEXT, Name TEXT, Address1 TEXT, Address2 TEXT, City TEXT, State TEXT, ZipCode TEXT,
    HomePhone TEXT, WorkPhone TEXT, Phone1Desc TEXT, Phone2Desc TEXT, Type TEXT, Notes MEMO, Tax TEXT,
    Since DATETIME, LastIn DATETIME, DollarsSpent CURRENCY, Visits INT, TermID INT);
CREATE TABLE Phones (PhoneDesc TEXT, PhoneNum TEXT, CustID TEXT, PhoneOrder INT);
CREATE TABLE Automobile (AutoID TEXT, CustID TEXT, AutoVIN TEXT, AutoLicPlate TEXT, AutoMake TEXT, AutoModel TEXT, AutoYear TEXT,
    AutoEngDisp TEXT, AutoCyl TEXT, AutoLastIn DATETIME, AutoMileage TEXT, ProdDate DATETIME, Fleet TEXT, State TEXT,
    ProfileType TEXT, Recommendations MEMO);
CREATE TABLE Services (ServiceNo INT, ServiceDesc TEXT);
CREATE TABLE History (AutoID TEXT, ServiceNo INT, ReminderDate DATETIME, LastDate DATETIME, DueDate DATETIME);
CREATE TABLE Attachments (ID INTEGER PRIMARY KEY, DateAdded DATETIME, [Description] TEXT, Reference TEXT, AttachType TEXT,
    UserId TEXT, FileName TEXT);
