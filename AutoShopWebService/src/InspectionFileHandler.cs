/*
 * Handles inspection pictures and icons tied to a work order number and an inspection item.
 * Saving, deleting and reading go through FileWorker, using the Filename supplied by the
 * FileHandler base class. The stored filename is looked up in the Inspection table of the template
 * database or the work-order database, depending on IsOnTemplate. GetStdFilename temporarily swaps
 * WONumber and IsOnTemplate to compute the template filename, then restores both. Save always
 * returns 0 and Refresh always returns false.
 */
using System.Runtime.Serialization;
using System.Data.OleDb;

namespace AutoShopWebService
{
    [DataContract]
    public class InspectionFileHandler : FileHandler
    {
        /// <summary>
        /// Backing value for InspectNum. The getter rewrites a stored 0 as 1, so this field changes
        /// on its first read.
        /// </summary>
        private int _inspectNum;

        [DataMember]
        public string WONumber { get; set; }
        [DataMember]
        public int ItemNumber { get; set; }
        [DataMember]
        public bool IsIcon { get; set; }
        [DataMember]
        public bool IsOnTemplate { get; set; }
        [DataMember]
        public int InspectNum 
        { 
            get 
            {
                // match the legacy behavior of defaulting to 1 if it's set to 0
                _inspectNum = _inspectNum == 0 ? 1 : _inspectNum;
                return _inspectNum; 
            }
            set
            {
                _inspectNum = value;
            }
        }

        protected override string FilenameRoot { get { return "Insp"; } }

        /// <summary>
        /// IsOnTemplate is not set here, so a new handler starts out reading from the work-order
        /// database. An inspectNum of 0 is reported as 1.
        /// </summary>
        public InspectionFileHandler(string woNumber, int itemNumber, int inspectNum, string ext, bool isWinworksFile, bool isIcon, bool isEmpty)
        {
            WONumber = woNumber;
            ItemNumber = itemNumber;
            IsWinworksSysFile = isWinworksFile;
            Ext = ext;
            IsIcon = isIcon;
            IsEmpty = isEmpty;
            InspectNum = inspectNum;
        }

        /// <summary>
        /// When the handler already refers to this template number, the current Filename is
        /// returned unchanged. Otherwise the fields are swapped and ForceFilenameRefresh recomputes
        /// Filename from the template values. Both fields are then restored and refreshed again, so
        /// the handler's own Filename matches its original state afterwards.
        /// </summary>
        internal string GetStdFilename(string stdInspectionNumber)
        {
            if (stdInspectionNumber == WONumber && IsOnTemplate)
                return Filename;
            string tempWONumber = WONumber;
            bool tempOnTemplate = IsOnTemplate;
            WONumber = stdInspectionNumber;
            IsOnTemplate = true;
            ForceFilenameRefresh();
            string rval = Filename;
            WONumber = tempWONumber;
            IsOnTemplate = tempOnTemplate;
            ForceFilenameRefresh();
            return rval;
        }

        internal override void Delete()
        {
            FileWorker.Delete(Filename, IsWinworksSysFile);
        }

        internal override long Save(System.IO.Stream stream, string duid, Session session)
        {
            FileWorker.Save(Filename, stream, IsWinworksSysFile);
            return 0;
        }

        internal override void GetFile(System.IO.MemoryStream outStream)
        {
            FileWorker.GetFile(Filename, outStream, IsWinworksSysFile);
        }

        internal override System.IO.Stream GetFileThumbnail()
        {
            return FileWorker.GetFileThumbnail(Filename, IsWinworksSysFile);
        }

        internal override bool Refresh()
        {
            return false;
        }

        /// <summary>
        /// Zero-pads to six digits, so a count of 42 becomes "000042". Longer numbers are kept
        /// whole, not cut.
        /// </summary>
        protected override string GetFilenameNumericPortion(long count)
        {
            return count.ToString().PadLeft(6, '0');
        }

        protected override string GetFilenameFromDB()
        {
            // Template rows live in ShopData and work-order rows live in the WO database; both are
            // queried with the same Inspection SQL.
            string connStr = IsOnTemplate ? DataSetup.ShopDataConnString : DataSetup.WOConnString;

            string sqlItem = @"SELECT InspectIcon, InspectPic
                           FROM Inspection
                           WHERE OrderNumber = ? AND InspectNo = ?";

            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                conn.Open();

                // The column probe runs only against the work-order database, once per call.
                // Template lookups never filter by InspectNum.
                bool hasNumericKeyField = IsOnTemplate ? false : GetDBHasInspectNum(conn);
                if (hasNumericKeyField)
                    sqlItem += GetFilenameCmdEnd();

                using (OleDbCommand cmd = new OleDbCommand(sqlItem, conn))
                {
                    // Added in placeholder order: OrderNumber, InspectNo, then InspectNum. The
                    // NULL-tolerant clause still has a single ?, so one InspectNum parameter
                    // covers both forms.
                    cmd.Parameters.AddWithValue("OrderNumber", WONumber);
                    cmd.Parameters.AddWithValue("InspectNo", ItemNumber);
                    if(hasNumericKeyField)
                        cmd.Parameters.AddWithValue("InspectNum", InspectNum);
                    cmd.CommandType = System.Data.CommandType.Text;
                    using (OleDbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                            return (IsIcon ? dataReader["InspectIcon"] : dataReader["InspectPic"]) as string ?? "";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The clause is appended after the existing WHERE conditions. Its parentheses keep the OR
        /// inside the InspectNum test, so it cannot widen the order and item match.
        /// </summary>
        private string GetFilenameCmdEnd()
        {
            if (InspectNum == 1)
                // assume these were created in winworks. It puts NULL in as the value for the first item.
                return " AND (InspectNum = ? OR InspectNum IS NULL)";
            else
                return " AND InspectNum = ?";
        }

        /// <summary>
        /// Reads the result schema of a one-row query and checks for an exact, case-sensitive
        /// "InspectNum" column name. FieldCount and GetName work even when the table has no rows.
        /// </summary>
        private bool GetDBHasInspectNum(OleDbConnection conn)
        {
            string sql = "SELECT TOP 1 * FROM Inspection";
            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
            {
                using(OleDbDataReader reader = cmd.ExecuteReader())
                {
                    for (int i = reader.FieldCount - 1; i >= 0; i--)
                        if (reader.GetName(i) == "InspectNum")
                            return true;
                }
            }
            return false;
        }
    }
}
