-- ShopData database: departments, vendors, inventory, standard tasks and inspection templates.
CREATE TABLE Departments (DeptID INT, DeptName TEXT, Status TEXT, DefaultDept BIT);
CREATE TABLE Supplier (SuppID TEXT, SupplierName TEXT, Address1 TEXT, Address2 TEXT, City TEXT, State TEXT, Zip TEXT, Phone TEXT,
    Contact TEXT, FAX TEXT, Comments MEMO, AcctNo TEXT, CustID TEXT);
CREATE TABLE Inventory (InvPartNo TEXT, InvPartDesc TEXT, InvBrand TEXT, InvCondition TEXT, InvAvgCost CURRENCY, InvPrice CURRENCY,
    InvPriceW CURRENCY, InvPriceS CURRENCY, InvPriceC CURRENCY, InvStock DOUBLE, PartEdit INT, SuppID TEXT, HazWaste CURRENCY,
    Taxable BIT, InvSuggList INT, DeptID INT);
CREATE TABLE Parts (TaskID INT, PartNo TEXT, Quantity DOUBLE, SuppID TEXT);
CREATE TABLE Tasks (TaskID INT, TaskDescription TEXT, ServiceNo INT, DetailedDesc MEMO, EstHours DOUBLE, Rate CURRENCY,
    LaborTaxable BIT, PartGroup TEXT, FlatRate CURRENCY, VendID TEXT, PriceLock TEXT);
CREATE TABLE Inspection (ID INTEGER PRIMARY KEY, OrderNumber TEXT, InspectNo INT, InspectIcon TEXT, [Description] TEXT,
    Urgency INT, ServiceNo INT, Comments MEMO, InspectPic TEXT);
