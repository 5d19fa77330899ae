/*
 * Models a shop customer as a WCF data contract, built either from caller values or from a
 * Customer table row, and writes new customers into the Customer and Phones tables through a
 * shared DBContext. SaveAsNew first assigns a fresh ID through Utils.GetNew7CharId with
 * GetIdPostfix as the numbering callback. It then inserts the row and queues a DELETE on the
 * context's AutoRollbackCommands for each row it writes. TruncateAndFormatInfo fits values to
 * fixed lengths and CanSaveAsNew checks required fields, but SaveAsNew calls neither. Static
 * helpers read and update the Tax column by CustID on their own connections, and
 * SetTaxableFieldForNewCustomer finds or creates a customer record for a Vendor inside its own
 * transaction.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Data.OleDb;
using log4net;
using System.Globalization;

namespace AutoShopWebService
{
    [DataContract]
    public class Customer
    {
        /// <summary>
        /// Shared by all instances; TruncateAndFormatInfo uses it to log each truncated or replaced
        /// value, together with the full original text.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Customer));

        /// <summary>
        /// Leaves Address1, Address2, City, State, Zip, Email and PhoneDesc null, so CanSaveAsNew
        /// returns false for an object built only this way.
        /// </summary>
        public Customer(string name, string id, string phone, string type)
        {
            Name = name;
            CustomerId = id;
            Phone = phone;
            PriceType = type;
        }

        /// <summary>
        /// Name and custID are cast directly, so a DBNull in either throws InvalidCastException. A
        /// null HomePhone becomes "" and a null Type becomes "R", because `as string` yields null
        /// for DBNull.
        /// </summary>
        public Customer(OleDbDataReader reader)
        {
            Name = (string)reader["Name"];
            CustomerId = (string)reader["custID"];
            Phone = (reader["HomePhone"] as string) ?? "";
            PriceType = (reader["Type"] as string) ?? "R";
        }

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string Phone { get; set; }
        [DataMember]
        public string PhoneDesc { get; set; }
        [DataMember]
        public string PriceType { get; private set; }
        [DataMember]
        public string Address1 { get; private set; }
        [DataMember]
        public string Address2 { get; private set; }
        [DataMember]
        public string City { get; private set; }
        [DataMember]
        public string State { get; private set; }
        [DataMember]
        public string Zip { get; private set; }
        [DataMember]
        public string Email { get; private set; }

        /// <summary>
        /// The ID must be created before the insert, because both the Customer row and the Phones
        /// row are keyed by the new CustomerId.
        /// </summary>
        public void SaveAsNew(DBContext dbContext)
        {
            CreateNewCustID(dbContext);

            string phoneColumn = "HomePhone";
            string phoneDescColumn = "Phone1Desc";
            // A phone longer than 12 characters goes to WorkPhone/Phone2Desc. For example, a
            // 12-character number stays in HomePhone and a 15-character one with an extension
            // moves to WorkPhone. SavePhoneToPhonesTable uses the same threshold to set
            // PhoneOrder.
            if (Phone != null && Phone.Length > 12)
            {
                phoneColumn = "WorkPhone";
                phoneDescColumn = "Phone2Desc";
            }

            // Only the two fixed column pairs above are concatenated into the text. OLE DB binds
            // the ? placeholders by position, not by parameter name, so the AddWithValue calls
            // below must stay in the same order as this column list.
            string sql = "INSERT INTO Customer (Name,Address1,Address2,City,State,ZipCode," + phoneColumn + ",Type,CustID,Notes," + phoneDescColumn + ") " +
                            "VALUES(?,?,?,?,?,?,?,?,?,?,?)";

            using (OleDbCommand cmd = new OleDbCommand(sql, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("Name", Name);
                cmd.Parameters.AddWithValue("Address1", Address1 ?? "");
                cmd.Parameters.AddWithValue("Address2", Address2 ?? "");
                cmd.Parameters.AddWithValue("City", City);
                cmd.Parameters.AddWithValue("State", State);
                cmd.Parameters.AddWithValue("ZipCode", Zip);
                cmd.Parameters.AddWithValue(phoneColumn, Phone ?? "");
                cmd.Parameters.AddWithValue("Type", PriceType);
                cmd.Parameters.AddWithValue("CustID", CustomerId);
                // Email is stored in Notes behind the "]eMail:" prefix; a null or empty Email
                // writes an empty Notes value.
                cmd.Parameters.AddWithValue("Notes", string.IsNullOrEmpty(Email) ? "" : "]eMail:" + Email);
                cmd.Parameters.AddWithValue(phoneDescColumn, PhoneDesc ?? "");
                cmd.ExecuteNonQuery();
            }

            // This command is not run here and has no connection or transaction set. It is added
            // to dbContext.AutoRollbackCommands and deletes by the CustID just generated.
            OleDbCommand rollback = new OleDbCommand("DELETE FROM Customer WHERE CustID = ?");
            rollback.CommandType = System.Data.CommandType.Text;
            rollback.Parameters.AddWithValue("CustID", CustomerId);
            dbContext.AutoRollbackCommands.Add(rollback);
            // A Phones row, with its own rollback entry, is written only when Phone has text.
            if (!string.IsNullOrEmpty(Phone))
                SavePhoneToPhonesTable(dbContext);
        }

        /// <summary>
        /// Requires exactly the four fields that SaveAsNew passes to the insert without a ""
        /// fallback; phone, addresses and email stay optional.
        /// </summary>
        public bool CanSaveAsNew()
        {
            return !string.IsNullOrEmpty(Name)
                        && !string.IsNullOrEmpty(City)
                        && !string.IsNullOrEmpty(State)
                        && !string.IsNullOrEmpty(Zip);
        }

        /// <summary>
        /// Caps fields at Name 26, Address1 32, Address2 16, State 2, Zip 10, City 16, Email 50,
        /// Phone 18 and PhoneDesc 12 characters by cutting off the tail. State and Zip are also
        /// upper-cased, and City is upper-cased or title-cased. Null fields are left as they are.
        /// </summary>
        public void TruncateAndFormatInfo(bool toUpper)
        {
            if (Name != null && Name.Length > 26)
            {
                log.Error("Truncating Name [" + Name + "]");
                Name = Name.Substring(0, 26);
            }
            if (Address1 != null && Address1.Length > 32)
            {
                log.Error("Truncating Address1 [" + Address1 + "]");
                Address1 = Address1.Substring(0, 32);
            }
            if (Address2 != null && Address2.Length > 16)
            {
                log.Error("Truncating Address2 [" + Address2 + "]");
                Address2 = Address2.Substring(0, 16);
            }
            if (!String.IsNullOrEmpty(State))
            {
                if (State.Length > 2)
                {
                    log.Error("Truncating State [" + State + "]");
                    State = State.Substring(0, 2);
                }
                State = State.ToUpper();
            }
            if (!String.IsNullOrEmpty(Zip))
            {
                if (Zip.Length > 10)
                {
                    log.Error("Truncating Zip [" + Zip + "]");
                    Zip = Zip.Substring(0, 10);
                }
                Zip = Zip.ToUpper();
            }
            if (!String.IsNullOrEmpty(City))
            {
                if (City.Length > 16)
                {
                    log.Error("Truncating City [" + City + "]");
                    City = City.Substring(0, 16);
                }
                if (toUpper)
                    City = City.ToUpper();
                else
                {
                    // The en-US culture with user overrides off fixes the casing rules regardless
                    // of machine settings. ToTitleCase leaves all-capital words unchanged, which
                    // is why the text is lowered first: "NEW YORK" becomes "new york" and then
                    // "New York".
                    TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                    City = textInfo.ToTitleCase(City.ToLower());
                }
            }
            if (Email != null && Email.Length > 50)
            {
                log.Error("Truncating Email [" + Email + "]");
                Email = Email.Substring(0, 50);
            }
            if (Phone != null && Phone.Length > 18)
            {
                log.Error("Truncating Phone [" + Phone + "]");
                Phone = Phone.Substring(0, 18);
            }
            if (!string.IsNullOrEmpty(PhoneDesc) && PhoneDesc != null && PhoneDesc.Length > 12)
            {
                log.Error("Truncating PhoneDesc [" + PhoneDesc + "]");
                PhoneDesc = PhoneDesc.Substring(0, 12);
            }
            // A null PriceType fails all four comparisons too, so it is also replaced by "R".
            if (PriceType != "R" && PriceType != "C" && PriceType != "S" && PriceType != "W")
            {
                log.Error("Received invalid pricetype [" + PriceType + "]");
                PriceType = "R";
            }
        }

        /// <summary>
        /// Uses its own connection outside any DBContext transaction. Returns null for an empty ID,
        /// for an ID with no row, and for a Tax value that is DBNull.
        /// </summary>
        public static string GetTaxableFieldFromCustId(string custId)
        {
            if (string.IsNullOrEmpty(custId))
                return null;
            string sql = "SELECT Tax, CustID FROM Customer WHERE CustID = ?";

            using (OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("CustID", custId);
                    using (OleDbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            return dataReader["Tax"] as string;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a vendor as a customer if there was no match already.
        /// Always sets the new tax field.
        /// </summary>
        /// <param name="vendor"></param>
        /// <param name="newCustId"></param>
        /// <param name="city"></param>
        /// <param name="state"></param>
        /// <returns>True if create new</returns>
        internal static bool SetTaxableFieldForNewCustomer(Vendor vendor, out string newCustId, out string city, out string state)
        {
            // Matches on exact Name equality. When several customers share the name, the first row
            // the reader returns supplies the CustID, City and State.
            string sql = "SELECT Name, City, State, CustID, Tax FROM Customer WHERE Name = ?";

            using (OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                conn.Open();
                // The name lookup, the ID generation and the insert all run on this one
                // transaction, which is committed only after the insert succeeds.
                var dbTransaction = conn.BeginTransaction();
                DBContext dbContext = new DBContext(conn, dbTransaction);
                
                // When the vendor's CustId equals Globals.New7CharObjectId, the name lookup is
                // skipped and a new customer row is always inserted.
                if(vendor.CustId != Globals.New7CharObjectId)
                {
                    using (OleDbCommand cmd = new OleDbCommand(sql, conn, dbTransaction))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.Parameters.AddWithValue("Name", vendor.Name);
                        using (OleDbDataReader dataReader = cmd.ExecuteReader())
                        {
                            if (dataReader.Read())
                            {
                                newCustId = (string)dataReader["CustID"];
                                // City and State are cast directly, so a DBNull in either column
                                // throws instead of returning the match.
                                city = (string)dataReader["City"];
                                state = (string)dataReader["State"];

                                return false;
                            }
                        }
                    }
                }

                // On the create path, city and state come back null, and only newCustId carries a
                // value.
                city = null;
                state = null;
                // The ID is derived from the upper-cased vendor name and computed inside the open
                // transaction, so GetIdPostfix reads through the same connection and transaction.
                newCustId = Utils.GetNew7CharId(dbContext, vendor.Name.ToUpper(), GetIdPostfix);
                // not thread-safe!
                string insertOper = @"INSERT INTO Customer (Name,Address1,Address2,City,State,ZipCode,HomePhone,WorkPhone,Type,CustID,Notes,Tax,Since,LastIn,DollarsSpent,Visits,TermID)
                                        VALUES(?,?,?,?,?,?,?,?,'R',?,?,?,?,?,0,0,?)";

                // Type, DollarsSpent and Visits are literals in the SQL, which leaves 14
                // placeholders. The 14 parameters below are added in the same column order.
                using (OleDbCommand cmd = new OleDbCommand(insertOper, dbContext.AutoConn, dbContext.AutoTrans))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("Name", vendor.Name);
                    cmd.Parameters.AddWithValue("Address1", vendor.Address1 ?? "");
                    cmd.Parameters.AddWithValue("Address2", vendor.Address2 ?? "");
                    cmd.Parameters.AddWithValue("City", vendor.City);
                    cmd.Parameters.AddWithValue("State", vendor.State);
                    cmd.Parameters.AddWithValue("ZipCode", vendor.Zip);
                    // The vendor's fax number goes into HomePhone and its main phone number into
                    // WorkPhone.
                    cmd.Parameters.AddWithValue("HomePhone", vendor.Fax ?? "");
                    cmd.Parameters.AddWithValue("WorkPhone", vendor.Phone);
                    cmd.Parameters.AddWithValue("CustID", newCustId);
                    cmd.Parameters.AddWithValue("Notes", "Warranty Provider.  Contact: " + vendor.Contact);
                    cmd.Parameters.AddWithValue("Tax", vendor.WarrantyTaxStatus.ToString());
                    // Since and LastIn receive the server's local time formatted as text using the
                    // current culture.
                    cmd.Parameters.AddWithValue("Since", DateTime.Now.ToString());
                    cmd.Parameters.AddWithValue("LastIn", DateTime.Now.ToString());
                    cmd.Parameters.AddWithValue("TermID", GARSAVOIniFile.VTermID);
                    cmd.ExecuteNonQuery();

                    dbContext.Commit();
                    return true;
                }
            }
        }

        /// <summary>
        /// Scans IDs that start with the prefix in descending text order. It parses everything from
        /// index 4 onward and returns the first number that parses, plus one. For example, prefix
        /// "SMIT" with highest ID "SMIT012" yields 12 + 1 = 13. IDs whose tail is not numeric are
        /// skipped, and 1 is returned when none match.
        /// </summary>
        private static int GetIdPostfix(string prefix, DBContext dbContext)
        {
            string sql = "SELECT CustID FROM Customer WHERE CustID LIKE ? order by CustID desc";
            using (OleDbCommand cmd = new OleDbCommand(sql, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("CustID", prefix + "%");
                using (OleDbDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string s = ((string)dataReader["CustID"]).Substring(4);
                        int i;
                        if (int.TryParse(s, out i))
                            return i + 1;
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Must run after the Customer insert, since it reuses the CustomerId set by
        /// CreateNewCustID.
        /// </summary>
        private void SavePhoneToPhonesTable(DBContext dbContext)
        {
            // Sets 1 for a phone longer than 12 characters, which SaveAsNew stored in WorkPhone,
            // and 0 for HomePhone.
            int phoneOrder = Phone.Length > 12 ? 1 : 0;
            string sql = "INSERT INTO Phones (PhoneDesc,PhoneNum,CustID,PhoneOrder) VALUES(?,?,?,?)";
            using (OleDbCommand cmd = new OleDbCommand(sql, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("PhoneDesc", PhoneDesc ?? "");
                cmd.Parameters.AddWithValue("PhoneNum", Phone);
                cmd.Parameters.AddWithValue("CustID", CustomerId);
                cmd.Parameters.AddWithValue("PhoneOrder", phoneOrder);
                cmd.ExecuteNonQuery();
            }
            // The queued rollback deletes every Phones row with this CustID, not just the one
            // inserted here.
            OleDbCommand rollback = new OleDbCommand("DELETE FROM Phones WHERE CustID = ?");
            rollback.CommandType = System.Data.CommandType.Text;
            rollback.Parameters.AddWithValue("CustID", CustomerId);
            dbContext.AutoRollbackCommands.Add(rollback);
        }

        /// <summary>
        /// Replaces any existing CustomerId. Name must be non-null here, otherwise ToUpper throws a
        /// NullReferenceException.
        /// </summary>
        private void CreateNewCustID(DBContext dbContext)
        {
            var name = Name.ToUpper();
            CustomerId = Utils.GetNew7CharId(dbContext, name, GetIdPostfix);
        }

        /// <summary>
        /// Runs on its own connection with no transaction. An unknown custId simply updates no
        /// rows, and the affected count is not checked.
        /// </summary>
        internal static void SetTaxableFieldForCustId(string custId, string taxable)
        {
            string sql = "UPDATE Customer SET Tax = ? WHERE CustID = ?";

            using (OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("Tax", taxable);
                    cmd.Parameters.AddWithValue("CustID", custId);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
