-- W_Orders database (and each .arc archive of it): work orders with their tasks, parts, sublets and inspections.
CREATE TABLE Orders (OrderNumber TEXT, CustID TEXT, AutoID TEXT, EstWODate DATETIME, PromisedDate DATETIME, CompleteDate DATETIME,
    PaidDate DATETIME, StartDate DATETIME, Mileage TEXT, Status TEXT, RepairInst MEMO, Recommendations MEMO, DiagScan TEXT,
    Discount CURRENCY, DiscType INT, EmplID TEXT, Total CURRENCY, PartsTaxRate TEXT, LaborTaxRate TEXT, Archive TEXT);
CREATE TABLE Tasks (OrderNumber TEXT, TaskID INT, TaskDescription TEXT, Status TEXT, ServiceNo INT, DetailedDesc MEMO,
    EstHours DOUBLE, Rate CURRENCY, Tech TEXT, LaborTaxable BIT, PartGroup TEXT, Warranty BIT, WarrSuppID TEXT, Schedule INT,
    Source TEXT, Archive BIT);
CREATE TABLE Parts (OrderNumber TEXT, TaskID INT, PartNo TEXT, PartDesc TEXT, PartCondition TEXT, PartBrand TEXT, Quantity DOUBLE,
    UnitPrice CURRENCY, Cost CURRENCY, HazWaste CURRENCY, Taxable BIT, SuppID TEXT, NonInventory BIT, Archive BIT, SuggList INT,
    HazWasteType INT, DeptID INT, [Position] INT, PremiumID INT);
CREATE TABLE Subs (OrderNumber TEXT, SuppID TEXT, Description TEXT, Amount CURRENCY, TaskID INT, DetailedDesc MEMO, ServiceNo INT,
    Status TEXT, Cost CURRENCY, Archive BIT, Tax TEXT);
CREATE TABLE Inspection (ID INTEGER PRIMARY KEY, OrderNumber TEXT, InspectNum INT, InspectNo INT, InspectIcon TEXT,
    [Description] TEXT, Urgency INT, ServiceNo INT, Comments MEMO, InspectPic TEXT, InspectPicS INT);
