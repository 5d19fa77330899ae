-- Premium database: registered devices, mobile links and new-vehicle rows for the shop program.
CREATE TABLE Devices (DeviceId TEXT, AppId TEXT);
CREATE TABLE MobileWorkOrders (WOMobileNumber TEXT, WONumber TEXT, MobileInt INT);
CREATE TABLE MobileFiles (DeviceId TEXT, FileId INT, MobileFileInt INT);
CREATE TABLE Autos (WONumber TEXT, VIN TEXT, LicPlate TEXT, Mileage TEXT, [Year] TEXT, Make TEXT, Model TEXT, ProdDate DATETIME,
    CustName TEXT, CustAddress1 TEXT, CustAddress2 TEXT, CustCity TEXT, CustState TEXT, CustZip TEXT, CustPhone TEXT,
    CustPhoneDesc TEXT, CustType TEXT, LicState TEXT, EngDisp TEXT, Cyl TEXT, CustEmail TEXT);
CREATE TABLE CarquestOrder (ID INT, Status TEXT, Manufacturer TEXT, Quan DOUBLE);
CREATE TABLE EpicorOrder (ID INT, Status TEXT, Manufacturer TEXT, InquiryRequestPartXml MEMO, Quan DOUBLE);
