-- MgmtData database (and its archive MgmtData.arc): closed work orders, pointing at their archive, and invoices.
CREATE TABLE Orders (OrderNumber TEXT, AutoID TEXT, Archive TEXT);
CREATE TABLE Invoices (InvoiceNumber TEXT);
