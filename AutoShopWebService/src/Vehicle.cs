/*
 * Represents a customer's vehicle as a data contract, loaded from a joined database row and
 * written back through positional OLE DB commands. Both Save overloads first normalize fields with
 * TruncateAndFormatInfo. They then either insert a new Automobile row under a generated id, write
 * the details to the Autos table keyed by work order, or update the existing row. Each write
 * queues an inverse command on the shared DBContext so the change can be undone later. Static
 * helpers map a vehicle id to attachment image filenames.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;
using log4net;
using System.ServiceModel.Web;
using System.Net;

namespace AutoShopWebService
{
    [DataContract]
    public class Vehicle
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Vehicle));
        //Characters not allowed in filenames
        private static char[] illegalFilenameChars = new char[] { '/', '\\', ':', '*', '?', '<', '>', '|', '"' };
        //Characters to use instead in filenames
        private static char[] replacementFilenameChars = new char[] 
        { (char)238, (char)236, (char)244, (char)246, (char)242, (char)251, (char)249, (char)255, (char)163 };

        [DataMember]
        public Customer Customer { get; set; }

        [DataMember]
        public string VehicleId { get; set; }

        [DataMember]
        public string Odometer { get; set; }

        [DataMember]
        public string LastInDate { get; set; }

        [DataMember]
        public string Vin { get; set; }

        [DataMember]
        public string LicPlate { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string ProdDate { get; set; }

        [DataMember]
        public string Year { get; set; }

        [DataMember]
        public string Make { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public string EngDisp { get; set; }

        [DataMember]
        public string Cyl { get; set; }

        [DataMember]
        public List<FileHandler> Files { get; set; }

        [DataMember]
        public List<Inspection> LinkedInspections { get; set; }

        [DataMember]
        public string Fleet { get; set; }

        /// <summary>
        /// Expects a row that joins vehicle and customer columns, including the aliased c.CustID.
        /// Text columns read with as string turn DBNull into null. Year, Make, Model and Fleet then
        /// default to empty and Odometer to "0", while Vin, LicPlate and State may stay null.
        /// CustID, type and AutoID are cast directly, so DBNull there throws InvalidCastException.
        /// </summary>
        public Vehicle(OleDbDataReader reader)
        {
            this.Year = (reader["AutoYear"] as string) ?? "";
            this.Make = (reader["AutoMake"] as string) ?? "";
            this.Model = (reader["AutoModel"] as string) ?? "";
            // Uses the home phone when present, then the work phone, then an empty string.
            string phoneNumber = (reader["HomePhone"] as string) ?? (reader["WorkPhone"] as string) ?? String.Empty;
            this.Customer = new Customer(reader["Name"] as string, (string)reader["c.CustID"], phoneNumber, (string)reader["type"]);
            this.VehicleId = (string)reader["AutoID"];
            this.Odometer = (reader["AutoMileage"] as string) ?? "0";            
            var date = reader["AutoLastIn"] as DateTime?;
            // An unset date becomes an empty string; a set one is formatted with the JSON date
            // format from Globals.
            if (!date.IsDateSet())
            {
                this.LastInDate = "";
            }
            else
            {
                this.LastInDate = date.Value.ToString(Globals.JsonDateFormat);
            }
            this.Vin = reader["AutoVIN"] as string;
            this.LicPlate = reader["AutoLicPlate"] as string;
            this.State = reader["State"] as string;
            var prodDate = reader["ProdDate"] as DateTime?;
            if (!prodDate.IsDateSet())
            {
                this.ProdDate = "";
            }
            else
            {
                // Uses the same format that TruncateAndFormatInfo parses, so a loaded production
                // date parses back there instead of falling to the default date.
                this.ProdDate = prodDate.Value.ToString(Globals.JsonProdDateFormat);
            }
            this.Fleet = ((reader["Fleet"] as string) ?? "");
        }

        /// <summary>
        /// Saves within a caller-supplied context tied to a work order. The customer is inserted
        /// first because CanSaveAsNew rejects a customer whose id still equals the placeholder. If
        /// the vehicle then qualifies, it gets its own Automobile row; otherwise its details go to
        /// the Autos table under the work order number. An existing id only updates the Automobile
        /// row.
        /// </summary>
        public void Save(string woNumber, DBContext dbContext)
        {
            TruncateAndFormatInfo();
            // A vehicle whose id still equals Globals.New7CharObjectId is treated as new.
            if (this.VehicleId == Globals.New7CharObjectId)
            {
                bool customerSaved = false;
                if (Customer.CustomerId == Globals.New7CharObjectId && Customer.CanSaveAsNew())
                {
                    Customer.SaveAsNew(dbContext);
                    customerSaved = true;
                }
                if (this.CanSaveAsNew())
                {
                    this.SaveAsNew(dbContext);
                    customerSaved = true;
                }
                else
                {
                    this.SaveNewInfoToPrem(woNumber, dbContext);
                }
                // customerSaved is also set when only the vehicle was inserted; in either case the
                // order row is relinked to the current customer and vehicle ids.
                if (customerSaved)
                {
                    UpdateOrdersTable(woNumber, dbContext);
                }
            }
            else
            {
                this.Update(dbContext);
            }
        }

        /// <summary>
        /// Standalone save that opens its own connection and transaction. It rejects an incomplete
        /// vehicle with a 400 fault before touching the database. It returns the vehicle id, which
        /// is newly generated when the vehicle was new.
        /// </summary>
        public string Save()
        {
            TruncateAndFormatInfo();
            if (!CanSaveAsNewFull())
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Uploaded vehicle not ready."), HttpStatusCode.BadRequest);
            }
            OleDbTransaction trans = null;
            DBContext dbContext = null;
            using (OleDbConnection autoConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                try
                {
                    autoConn.Open();
                    trans = autoConn.BeginTransaction();
                    dbContext = new DBContext(autoConn, trans);
                    if (this.VehicleId == Globals.New7CharObjectId)
                    {
                        if (Customer.CustomerId == Globals.New7CharObjectId && Customer.CanSaveAsNew())
                        {
                            this.Customer.SaveAsNew(dbContext);
                        }
                        // No CanSaveAsNew check is needed here: CanSaveAsNewFull already required
                        // year, make and plate, and it accepted a placeholder customer only if
                        // that customer can be saved.
                        this.SaveAsNew(dbContext);
                    }
                    else
                    {
                        this.Update(dbContext);
                    }
                    trans.Commit();
                    return this.VehicleId;
                }
                catch
                {
                    // Connection is null once the transaction has completed or lost its
                    // connection, so Rollback is attempted only on a live transaction; the
                    // original exception is rethrown either way.
                    if (trans != null && trans.Connection != null)
                    {
                        trans.Rollback();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// The id is generated before the INSERT so that the row and the queued DELETE both use it.
        /// OLE DB binds ? markers by position, so the AddWithValue calls must stay in column-list
        /// order; the parameter names are ignored.
        /// </summary>
        private void SaveAsNew(DBContext dbContext)
        {
            CreateNewAutoID(dbContext);
            string query = @"INSERT INTO Automobile (AutoMake,AutoModel,AutoYear,AutoEngDisp,AutoCyl,AutoLicPlate,AutoVIN,CustID,AutoID,ProfileType,ProdDate,State)
                                    VALUES(?,?,?,?,?,?,?,?,?,?,?,?)";
            using (OleDbCommand cmd = new OleDbCommand(query, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("AutoMake", this.Make);
                cmd.Parameters.AddWithValue("AutoModel", this.Model ?? "");
                cmd.Parameters.AddWithValue("AutoYear", this.Year);
                cmd.Parameters.AddWithValue("AutoEngDisp", this.EngDisp ?? "");
                cmd.Parameters.AddWithValue("AutoCyl", this.Cyl ?? "");
                cmd.Parameters.AddWithValue("AutoLicPlate", this.LicPlate);
                cmd.Parameters.AddWithValue("AutoVIN", this.Vin ?? "");
                cmd.Parameters.AddWithValue("CustID", this.Customer.CustomerId);
                cmd.Parameters.AddWithValue("AutoID", VehicleId);
                cmd.Parameters.AddWithValue("ProfileType", "1");
                cmd.Parameters.AddWithValue("ProdDate", this.ProdDate.ToString());
                cmd.Parameters.AddWithValue("State", (this.State ?? ""));
                cmd.ExecuteNonQuery();
            }
            // The compensating DELETE is created without a connection or transaction and is only
            // queued on the context.
            OleDbCommand rollbackCommand = new OleDbCommand("DELETE FROM Automobile WHERE AutoID = ?");
            rollbackCommand.CommandType = CommandType.Text;
            rollbackCommand.Parameters.AddWithValue("AutoID", VehicleId);
            dbContext.AutoRollbackCommands.Add(rollbackCommand);
        }

        private void CreateNewAutoID(DBContext dbContext)
        {
            // Both callers reach here only after confirming that LicPlate is non-empty. A plate of
            // "?" is replaced by a random seed from 0 to 9998.
            string seed = LicPlate.ToUpper();
            if (seed == "?")
            {
                seed = Utils.ran.Next(9999).ToString();
            }
            // GetIdPostfix is passed to Utils.GetNew7CharId as a callback.
            VehicleId = Utils.GetNew7CharId(dbContext, seed, GetIdPostfix);
        }

        /// <summary>
        /// Returns one more than the highest numeric postfix among ids that start with prefix, or 1 if
        /// there are none. The postfix is read from character 4 onward, so this assumes a
        /// 4-character prefix. Rows whose postfix is not numeric are skipped while scanning down
        /// the sorted list.
        /// </summary>
        private int GetIdPostfix(string prefix, DBContext dbContext)
        {
            // get what the postfix on the id should be            
            int newNumber = 1;
            // Rows are ordered as text, descending, so the first row with a numeric postfix
            // decides the result.
            string query = "SELECT AutoID FROM Automobile WHERE AutoID LIKE ? order by AutoID desc";
            using (OleDbCommand cmd = new OleDbCommand(query, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("AutoID", prefix + "%");
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Example: prefix ABCD with rows ABCD012 and ABCD011 reads 012 from the
                        // first row, parses 12 and returns 13.
                        string lastPostfix = ((string)reader["AutoID"]).Substring(4);
                        int postfix;
                        if (int.TryParse(lastPostfix, out postfix))
                        {
                            return postfix + 1;
                        }
                    }
                }
            }
            return newNumber;
        }

        private bool CanSaveAsNewFull()
        {
            // Unlike CanSaveAsNew, this accepts a placeholder customer if that customer can be
            // saved as new, because Save() inserts it in the same transaction.
            return (this.Customer.CustomerId != Globals.New7CharObjectId || Customer.CanSaveAsNew()) &&
                !string.IsNullOrEmpty(this.Year) &&
                !string.IsNullOrEmpty(this.Make) &&
                !string.IsNullOrEmpty(this.LicPlate);
        }

        private bool CanSaveAsNew()
        {
            // Requires a customer with a real id plus a year, make and plate. A placeholder
            // customer always fails this check, which sends the vehicle to SaveNewInfoToPrem.
            return (this.Customer.CustomerId != Globals.New7CharObjectId) &&
                !string.IsNullOrEmpty(this.Year) &&
                !string.IsNullOrEmpty(this.Make) &&
                !string.IsNullOrEmpty(this.LicPlate);
        }

        /// <summary>
        /// Writes the vehicle into the Autos table on the Prem connection, keyed by the work order
        /// number; for a placeholder customer it also writes the customer's details.
        /// </summary>
        private void SaveNewInfoToPrem(string newWONumber, DBContext dbContext)
        {
            string query;
            // Short-circuit evaluation means the schema query in PremiumAcceptsEmail runs only for
            // a placeholder customer with a non-empty email.
            bool premiumAcceptsEmail = Customer.CustomerId == Globals.New7CharObjectId && !string.IsNullOrEmpty(Customer.Email) && PremiumAcceptsEmail(dbContext);
            //If a new vehicle and a new customer
            if (this.Customer.CustomerId == Globals.New7CharObjectId)
            {
                if (premiumAcceptsEmail)
                {
                    query = @"INSERT INTO Autos (WONumber,VIN,LicPlate,Mileage,[Year],Make,Model,ProdDate,CustName,CustAddress1,CustAddress2,CustCity,CustState,CustZip,CustPhone,CustPhoneDesc,CustType,LicState,EngDisp,Cyl,CustEmail)
                                    VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                }
                else
                {
                    query = @"INSERT INTO Autos (WONumber,VIN,LicPlate,Mileage,[Year],Make,Model,ProdDate,CustName,CustAddress1,CustAddress2,CustCity,CustState,CustZip,CustPhone,CustPhoneDesc,CustType,LicState,EngDisp,Cyl)
                                    VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                }
            }
            else
            {
                query = "INSERT INTO Autos (WONumber,VIN,LicPlate,Mileage,[Year],Make,Model,ProdDate,LicState,EngDisp,Cyl) VALUES(?,?,?,?,?,?,?,?,?,?,?)";
            }
            // Parameters bind by position, so the customer block and the trailing CustEmail are
            // added only under the same conditions that put their columns into the chosen query.
            // This keeps the counts equal at 11, 20 or 21.
            using (var cmd = new OleDbCommand(query, dbContext.PremConn, dbContext.PremTrans))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("WONumber", newWONumber);
                cmd.Parameters.AddWithValue("VIN", this.Vin ?? "");
                cmd.Parameters.AddWithValue("LicPlate", this.LicPlate ?? "");
                cmd.Parameters.AddWithValue("Mileage", this.Odometer ?? "");
                cmd.Parameters.AddWithValue("[Year]", this.Year ?? "");
                cmd.Parameters.AddWithValue("Make", this.Make ?? "");
                cmd.Parameters.AddWithValue("Model", this.Model ?? "");
                cmd.Parameters.AddWithValue("ProdDate", String.IsNullOrEmpty(this.ProdDate) ? Globals.MSAccessDefaultDate : this.ProdDate); //requires not null
                if (this.Customer.CustomerId == Globals.New7CharObjectId)
                {
                    cmd.Parameters.AddWithValue("CustName", this.Customer.Name ?? "");
                    cmd.Parameters.AddWithValue("CustAddress1", this.Customer.Address1 ?? "");
                    cmd.Parameters.AddWithValue("CustAddress2", this.Customer.Address2 ?? "");
                    cmd.Parameters.AddWithValue("CustCity", this.Customer.City ?? "");
                    cmd.Parameters.AddWithValue("CustState", this.Customer.State ?? "");
                    cmd.Parameters.AddWithValue("CustZip", this.Customer.Zip ?? "");
                    cmd.Parameters.AddWithValue("CustPhone", this.Customer.Phone ?? "");
                    cmd.Parameters.AddWithValue("CustPhoneDesc", this.Customer.PhoneDesc ?? "");
                    cmd.Parameters.AddWithValue("CustType", Customer.PriceType);
                }
                cmd.Parameters.AddWithValue("LicState", this.State ?? "");
                cmd.Parameters.AddWithValue("EngDisp", this.EngDisp ?? "");
                cmd.Parameters.AddWithValue("Cyl", this.Cyl ?? "");
                if (premiumAcceptsEmail)
                {
                    cmd.Parameters.AddWithValue("CustEmail", Customer.Email);
                }
                cmd.ExecuteNonQuery();
            }
            // The inverse is a DELETE by work order number, queued on the Prem rollback list.
            OleDbCommand rollbackCommand = new OleDbCommand("DELETE FROM Autos WHERE WONumber = ?");
            rollbackCommand.CommandType = CommandType.Text;
            rollbackCommand.Parameters.AddWithValue("WONumber", newWONumber);
            dbContext.PremRollbackCommands.Add(rollbackCommand);
        }

        /// <summary>
        /// Only the plate, VIN, production date and state are written for an existing vehicle. When
        /// no row matches the id, the old values stay null.
        /// </summary>
        private void Update(DBContext dbContext)
        {
            string oldLicPlate = null;
            string oldVin = null;
            string oldState = null;
            string oldProdDate = null;
            string query1 = "SELECT AutoLicPlate, AutoVIN, ProdDate, State FROM Automobile WHERE AutoID = ?";
            using (OleDbCommand cmd = new OleDbCommand(query1, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("AutoID", this.VehicleId);
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        oldLicPlate = reader["AutoLicPlate"] as string;
                        oldVin = reader["AutoVIN"] as string;
                        oldState = reader["State"] as string;
                        // ProdDate is turned into text with DateTime.ToString(), the same
                        // conversion TruncateAndFormatInfo applies to this.ProdDate, so both sides
                        // of the comparison share one format.
                        oldProdDate = ((reader["ProdDate"] == DBNull.Value) ? null : ((DateTime)reader["ProdDate"]).ToString());
                    }
                }
            }
            // The UPDATE runs only when at least one of the four fields differs, so an unchanged
            // vehicle queues no rollback.
            if (!Utils.Comp(oldLicPlate, this.LicPlate, true) ||
                !Utils.Comp(oldVin, this.Vin, true) ||
                !Utils.Comp(oldState, this.State, true) ||
                !Utils.Comp(oldProdDate, this.ProdDate, true))
            {
                // The values are captured before the write, so the queued command restores them as
                // they were.
                AddRollbackCommand(dbContext, oldLicPlate, oldVin, oldState, oldProdDate);
                string query2 = "UPDATE Automobile SET AutoLicPlate = ?, AutoVIN = ?, ProdDate = ?, State = ? WHERE AutoID = ?";
                using (OleDbCommand cmd = new OleDbCommand(query2, dbContext.AutoConn, dbContext.AutoTrans))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("AutoLicPlate", this.LicPlate ?? "");
                    cmd.Parameters.AddWithValue("AutoVIN", this.Vin ?? "");
                    cmd.Parameters.AddWithValue("ProdDate", String.IsNullOrEmpty(this.ProdDate) ? Globals.MSAccessDefaultDate : this.ProdDate); //requires not null
                    cmd.Parameters.AddWithValue("State", this.State ?? "");
                    cmd.Parameters.AddWithValue("AutoID", this.VehicleId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Restores the captured values, but nulls come back as empty strings and a missing date as
        /// the Access default date, not as null.
        /// </summary>
        private void AddRollbackCommand(DBContext dbContext, string licPlate, string vin, string state, string prodDate)
        {
            string sql = "UPDATE Automobile SET AutoLicPlate = ?, AutoVIN = ?, ProdDate = ?, State = ? WHERE AutoID = ?";
            OleDbCommand rollbackCommand = new OleDbCommand(sql);
            rollbackCommand.CommandType = CommandType.Text;
            rollbackCommand.Parameters.AddWithValue("AutoLicPlate", licPlate ?? "");
            rollbackCommand.Parameters.AddWithValue("AutoVIN", vin ?? "");
            rollbackCommand.Parameters.AddWithValue("ProdDate", String.IsNullOrEmpty(prodDate) ? Globals.MSAccessDefaultDate : prodDate); //requires not null
            rollbackCommand.Parameters.AddWithValue("State", state ?? "");
            rollbackCommand.Parameters.AddWithValue("AutoID", this.VehicleId);
            dbContext.AutoRollbackCommands.Add(rollbackCommand);
        }

        /// <summary>
        /// Normalizes fields to column widths before saving and logs each truncation. Make and
        /// model casing follows GARSAVOIniFile.ToUpper, while state and plate are always
        /// uppercased.
        /// </summary>
        public void TruncateAndFormatInfo()
        {
            bool toUpper = GARSAVOIniFile.ToUpper;
            Customer.TruncateAndFormatInfo(toUpper);
            DateTime dt;
            // A ProdDate that does not match JsonProdDateFormat, including null or empty, falls
            // back to Globals.DefaultDate, so ProdDate is never empty afterwards.
            if (!DateTime.TryParseExact(this.ProdDate, Globals.JsonProdDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                dt = DateTime.ParseExact(Globals.DefaultDate, Globals.DefaultDateFormat, CultureInfo.InvariantCulture);
            }
            // ProdDate is stored as DateTime.ToString() text in the current culture's format.
            this.ProdDate = dt.ToString();
            
            if (!String.IsNullOrEmpty(Make))
            {
                if (Make.Comp("Mercedes-Benz", true))
                {
                    // Replaces the hyphenated name with a 12-character form, which fits the Make
                    // limit below without truncation.
                    Make = GARSAVOCmdLine.MercedesUpper ? "MERCEDESBENZ" : "MercedesBenz";
                }
                else
                {
                    if (Make.Length > 12)
                    {
                        log.Error("Truncating Make [" + Make + "]");
                        Make = Make.Substring(0, 12);
                    }
                    if (toUpper)
                    {
                        Make = Make.ToUpper();
                    }
                    else
                    {
                        CultureInfo cultureInfo = new CultureInfo("en-US", false);
                        System.Globalization.TextInfo textInfo = cultureInfo.TextInfo;
                        // Lowering first matters because ToTitleCase leaves all-uppercase words
                        // unchanged; FORD becomes Ford only after ToLower.
                        Make = textInfo.ToTitleCase(Make.ToLower());
                    }
                }
            }
            if (!String.IsNullOrEmpty(Model))
            {
                if (Model.Length > 16)
                {
                    log.Error("Truncating Model [" + Model + "]");
                    Model = Model.Substring(0, 16);
                }
                if (toUpper)
                {
                    Model = Model.ToUpper();
                }
                else
                {
                    CultureInfo cultureInfo = new CultureInfo("en-US", false);
                    System.Globalization.TextInfo textInfo = cultureInfo.TextInfo;
                    Model = textInfo.ToTitleCase(Model.ToLower());
                }
            }
            if (Year != null && Year.Length > 2)
            {
                log.Error("Truncating Year [" + Year + "]");
                // Keeps the last two characters, so 2015 becomes 15.
                Year = Year.Substring(Year.Length - 2); //last 2 digits of year
            }
            if (!String.IsNullOrEmpty(State))
            {
                State = State.ToUpper();
                if (State.Length > 2) //2 digit state code only
                {
                    log.Error("Truncating State [" + State + "]");
                    State = State.Substring(0, 2);
                }
            }
            if (!String.IsNullOrEmpty(LicPlate))
            {
                LicPlate = LicPlate.ToUpper();
                // Uppercasing happens before the length check, and a plate over 8 characters keeps
                // its first 8.
                if (LicPlate.Length > 8)
                {
                    log.Error("Truncating LicPlate [" + LicPlate + "]");
                    LicPlate = LicPlate.Substring(0, 8);
                }
            }
            if (Vin != null && Vin.Length > 20)
            {
                log.Error("Truncating Vin [" + Vin + "]");
                Vin = Vin.Substring(0, 20);
            }
            if (Odometer != null && Odometer.Length > 7)
            {
                log.Error("Truncating Odometer [" + Odometer + "]");
                Odometer = Odometer.Substring(0, 7);
            }
            if (EngDisp != null && EngDisp.Length > 4)
            {
                log.Error("Truncating EngDisp [" + EngDisp + "]");
                EngDisp = EngDisp.Substring(0, 4);
            }
            if (Cyl != null && Cyl.Length > 2)
            {
                log.Error("Truncating Cyl [" + Cyl + "]");
                // Like Year, Cyl keeps its last two characters rather than its first.
                this.Cyl = this.Cyl.Substring(this.Cyl.Length - 2);
            }
        }

        /// <summary>
        /// Links the work order row, on the WO connection, to the current customer and vehicle ids;
        /// woNumber is matched against OrderNumber.
        /// </summary>
        private void UpdateOrdersTable(string woNumber, DBContext dbContext)
        {
            string query = "UPDATE Orders SET CustID = ?, AutoID = ? WHERE OrderNumber = ?";
            using (OleDbCommand cmd = new OleDbCommand(query, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("CustID", this.Customer.CustomerId);
                cmd.Parameters.AddWithValue("AutoID", this.VehicleId);
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Detects whether the Autos table has a CustEmail column by reading only its schema
        /// through a TableDirect command; the name match is case-sensitive.
        /// </summary>
        private bool PremiumAcceptsEmail(DBContext dbContext)
        {
            using (OleDbCommand cmd = new OleDbCommand("Autos", dbContext.PremConn, dbContext.PremTrans))
            {
                cmd.CommandType = CommandType.TableDirect;
                // SchemaOnly returns column information without reading any rows.
                using (OleDbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    DataTable dt = reader.GetSchemaTable();
                    foreach (DataRow row in dt.Rows)
                    {
                        if ((string)row["ColumnName"] == "CustEmail")
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        public static string GetMainImageFilename(string vehicleId)
        {
            // Example: id AB12 gives AB121.jpg once any illegal characters are replaced.
            return GetFilenameBaseFromVehicleId(vehicleId) + "1.jpg";
        }

        public static string GetMainImageFilePath(string vehicleId)
        {
            return Path.Combine(Globals.AttachmentsPath, GetMainImageFilename(vehicleId));
        }

        public static string GetMainImageBackupFilename(string vehicleId)
        {
            // Returns a full path under Globals.AttachmentsPath, with an x suffix in place of 1.
            return Path.Combine(Globals.AttachmentsPath, GetFilenameBaseFromVehicleId(vehicleId) + "x.jpg");
        }

        public static bool VehicleHasMainImage(string vehicleId)
        {
            return File.Exists(GetMainImageFilePath(vehicleId));
        }

        private static string GetFilenameBaseFromVehicleId(string vehicleId)
        {
            string baseFilename = vehicleId;
            // Each illegal character is replaced by the entry at the same index of
            // replacementFilenameChars, so the two arrays must keep the same length and order.
            for (int i = 0; i < illegalFilenameChars.Length; i++)
            {
                baseFilename = baseFilename.Replace(illegalFilenameChars[i], replacementFilenameChars[i]);
            }
            return baseFilename;
        }
    }
}
