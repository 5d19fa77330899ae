/*
 * Stores and serves vehicle attachments: file bytes go through FileWorker and, except for the main
 * vehicle image, each file has a row in the Attachments table. Save picks its path by FileId: the
 * main image, a new upload carrying a client temporary id at or above MIN_NEW_FILE_ID, or an
 * overwrite of an existing row. A new upload reserves a numbered filename under a lock, writes the
 * bytes, inserts the row and records in MobileFiles which server id the device's temporary id
 * became, so a repeated upload returns that id. Filename is read lazily from the database by
 * FileId.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Web;

namespace AutoShopWebService
{
    [DataContract]
    [KnownType(typeof(VehicleFileHandler))]
    [KnownType(typeof(InspectionFileHandler))]
    public class FileHandler
    {
        // This value must be defined in Winworks as FID_VEH_IMAGE_JPG. There is no Winworks constant, though (as far as I know)
        private const int SAVED_MAIN_VEHICLE_IMAGE_FILE_ID = -1;
        public const int MIN_NEW_FILE_ID = 10001; // FileId's 10000 and below are reserved for Winworks templates

        [DataMember]
        public long FileId { get; set; }
        [DataMember]
        public string VehicleId { get; set; }
        [DataMember]
        public string FileDescription { get; set; }
        [DataMember]
        public string Ext { get; set; }
        [DataMember]
        public bool IsMainVehicleImage { get; set; }
        [DataMember]
        public bool IsWinworksSysFile { get; set; }
        [DataMember]
        public bool IsEmpty { get; set; }

        /// <summary>
        /// The value written to the Reference column on insert and matched by GetFilesByReference.
        /// </summary>
        public string Reference
        {
            get { return Globals.VehicleReferencePrefix + VehicleId; }
        }

        /// <summary>
        /// Not serialized; ForceValidMetadata fills it with the current local time as text before
        /// every insert or update.
        /// </summary>
        public string DateAdded { get; set; }

        /// <summary>
        /// Empty means not yet known, and the getter then queries Attachments by FileId; when no
        /// row exists that lookup returns empty too, so every later read queries again.
        /// </summary>
        protected string _filename = "";
        public string Filename
        {
            get 
            {
                if (String.IsNullOrEmpty(_filename)) _filename = GetFilenameFromDB();
                return _filename;
            }
            set { _filename = value; }
        }
        /// <summary>
        /// Prefix of reserved filenames, also used to filter the folder scan, so a subclass that
        /// overrides it gets its own number sequence.
        /// </summary>
        protected virtual string FilenameRoot { get { return "AU"; } }

        /// <summary>
        /// Static, so every instance in the process shares it; it serializes filename reservation
        /// in UpdateReserveFilename.
        /// </summary>
        private static object filenameLockObject = new object();

        public FileHandler()
        {
        }

        /// <summary>
        /// Builds a handler from an Attachments row and needs the ID, Reference, Description,
        /// FileName and AttachType columns; VehicleId drops the first two characters of Reference,
        /// and rows read here are never the main image.
        /// </summary>
        public FileHandler(OleDbDataReader reader)
        {
            FileId = Convert.ToInt64(reader["ID"]);
            VehicleId = ((string)reader["Reference"]).Substring(2);
            FileDescription = (string)reader["Description"];
            Filename = (string)reader["FileName"];
            Ext = (string)reader["AttachType"];
            IsMainVehicleImage = false;
        }
        /// <summary>
        /// Handler for a vehicle's main image: JPG extension, no Attachments row, and FileId fixed
        /// at SAVED_MAIN_VEHICLE_IMAGE_FILE_ID.
        /// </summary>
        public FileHandler(string vehicleId)
        {
            Ext = Globals.JpgExt;
            VehicleId = vehicleId;
            IsMainVehicleImage = true;
            FileId = SAVED_MAIN_VEHICLE_IMAGE_FILE_ID;
        }
        /// <summary>
        /// Discards any cached name and reloads it from Attachments by the current FileId.
        /// </summary>
        internal void ForceFilenameRefresh()
        {
            Filename = GetFilenameFromDB();
        }

        /// <summary>
        /// The main image only has files to remove. Otherwise the file is deleted before the row,
        /// because reading Filename may still need that row to look up the name.
        /// </summary>
        internal virtual void Delete()
        {
            if (IsMainVehicleImage)
            {
                FileWorker.DeleteMainVehicleImage(VehicleId);
                return;
            }
            FileWorker.Delete(Filename, IsWinworksSysFile);
            string sql = "DELETE FROM Attachments WHERE ID = ?";
            using (OleDbConnection attachmentsConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                attachmentsConn.Open();
                using (OleDbCommand attachmentsCommand = new OleDbCommand(sql, attachmentsConn))
                {
                    attachmentsCommand.CommandType = System.Data.CommandType.Text;
                    attachmentsCommand.Parameters.AddWithValue("ID", FileId);
                    attachmentsCommand.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Returns the server FileId the client should keep. Example: a device sends FileId 10005;
        /// if MobileFiles already maps that device and 10005 to 42, the call returns 42 without
        /// writing; otherwise a name such as AU13.JPG is reserved, written, inserted and linked,
        /// and the new identity is returned.
        /// </summary>
        internal virtual long Save(Stream stream, string duid, Session session)
        {
            // Only seven-character ids that are not the placeholder for an unsaved object can own
            // files; anything else is answered with 400.
            if (VehicleId == null || VehicleId.Length != 7 || VehicleId == Globals.New7CharObjectId) throw new WebFaultException<WinMobileFault>(new WinMobileFault("Cannot save files for vehicle with invalid vehicle id: [" + VehicleId + "]."), HttpStatusCode.BadRequest);

            if (IsMainVehicleImage)
            {
                // The image goes to the vehicle's fixed main-image path, so no filename
                // reservation or metadata row is involved.
                FileWorker.SaveMainVehicleImage(VehicleId, stream);
                FileId = SAVED_MAIN_VEHICLE_IMAGE_FILE_ID; //important for PC winworks
            }
            else 
            if (FileId >= MIN_NEW_FILE_ID)
            {
                // A retried upload: if this device already saved this temporary id, FileId has
                // just been swapped to the stored server id.
                if (GetLinkToSavedData(duid))
                { 
                    return FileId; //don't re-save...already saved
                }
                // The name is reserved before writing so concurrent uploads of the same extension
                // in this process never share a file.
                UpdateReserveFilename();
                FileWorker.Save(Filename, stream, IsWinworksSysFile);
                // Also replaces FileId with the new row's identity, which is what Save returns.
                InsertMetadata(duid, session);
            }
            else
            {
                // Ids below MIN_NEW_FILE_ID name an existing row: its file, found through the
                // lazily loaded Filename, is overwritten in place and only date, description and
                // user are updated.
                FileWorker.Save(Filename, stream, IsWinworksSysFile);
                UpdateMetadata(session);
            }
            return FileId;
        }

        /// <summary>
        /// Main-image requests read the vehicle's fixed image path; all others read Filename from
        /// the attachments or sys folder.
        /// </summary>
        internal virtual void GetFile(MemoryStream outStream)
        {
            if (IsMainVehicleImage)
            {
                FileWorker.GetMainVehicleImage(VehicleId, outStream);
            }
            else
            {
                FileWorker.GetFile(Filename, outStream, IsWinworksSysFile);
            }
        }
        internal virtual Stream GetFileThumbnail()
        {
            // Filename is replaced with the vehicle's main image name so the thumbnail is looked
            // up from that name.
            if (IsMainVehicleImage)
            {
                Filename = Vehicle.GetMainImageFilename(VehicleId);
            }
            return FileWorker.GetFileThumbnail(Filename, IsWinworksSysFile);
        }

        /// <summary>
        /// Rejects the main image, which has no row. Returns FileId unchanged; an id with no row
        /// updates nothing.
        /// </summary>
        internal long UpdateMetadata(Session session)
        {
            if (IsMainVehicleImage) throw new WebFaultException<WinMobileFault>(new WinMobileFault("Main vehicle image doesn't have metadata."), HttpStatusCode.BadRequest);

            // Stamps DateAdded and fills or trims the description before they are written.
            ForceValidMetadata();
            string sql = "UPDATE Attachments SET DateAdded = ?, Description = ?, UserId = ? WHERE ID = ?";
            using (OleDbConnection attachmentsConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                attachmentsConn.Open();
                using (OleDbCommand attachmentsCommand = new OleDbCommand(sql, attachmentsConn))
                {
                    attachmentsCommand.CommandType = System.Data.CommandType.Text;
                    // OleDb binds the ? placeholders by position, so the order of these
                    // AddWithValue calls must match the SQL whatever names they carry.
                    attachmentsCommand.Parameters.AddWithValue("DateAdded", DateAdded);
                    attachmentsCommand.Parameters.AddWithValue("[Description]", FileDescription);
                    attachmentsCommand.Parameters.AddWithValue("UserId", session.EmplId);
                    attachmentsCommand.Parameters.AddWithValue("ID", FileId);
                    attachmentsCommand.ExecuteNonQuery();
                }
            }
            return FileId;
        }

        /// <summary>
        /// Reloads name, description and extension from Attachments and reports whether any
        /// differed; a missing row throws 404.
        /// </summary>
        internal virtual bool Refresh()
        {
            bool hasChanged = false;
            string sql = "SELECT ID, Description, AttachType, FileName FROM Attachments WHERE ID = ?";
            using (OleDbConnection attachmentsConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                attachmentsConn.Open();
                using (OleDbCommand attachmentsCommand = new OleDbCommand(sql, attachmentsConn))
                {
                    attachmentsCommand.CommandType = System.Data.CommandType.Text;
                    attachmentsCommand.Parameters.AddWithValue("ID", FileId);
                    using (OleDbDataReader reader = attachmentsCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var newFilename = (string) reader["FileName"];
                            var newFileDescription = (string) reader["Description"];
                            var newExt = (string) reader["AttachType"];
                            // Reading Filename here may itself hit the database if no name is
                            // cached yet.
                            hasChanged = (Filename != newFilename || FileDescription != newFileDescription || Ext != newExt);
                            if (hasChanged)
                            {
                                Filename = newFilename;
                                FileDescription = newFileDescription;
                                Ext = newExt;
                            }
                        }
                        else
                        {
                            throw new WebFaultException<WinMobileFault>(new WinMobileFault("File no longer available on server."), HttpStatusCode.NotFound);
                        }
                    }
                }
            }
            return hasChanged;
        }

        internal virtual void UpdateReserveFilename()
        {
            // The lock covers both the scan and the placeholder creation, so two uploads in this
            // process cannot pick the same number.
            lock (filenameLockObject)
            {
                if (!Directory.Exists(Globals.AttachmentsPath))
                {
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault("Attachments directory not found."), HttpStatusCode.NotFound);
                }
                // Takes names like "AU12.JPG", strips the root and the extension, whatever its
                // length, and keeps only numeric middles. E.g. AU3 and AU12 give next number 13.
                var filenames = Directory.GetFiles(Globals.AttachmentsPath, FilenameRoot + "*." + Ext).Select(f => System.IO.Path.GetFileNameWithoutExtension(f)).Select(f => f.Substring(FilenameRoot.Length)).Where(f => { long test; return long.TryParse(f, out test); }).Select(f => long.Parse(f)).OrderBy(f => f).ToArray();
                // With no matching files numbering starts at 1, giving AU1.JPG for Ext JPG, since
                // ChangeExtension adds the dot.
                long count = 1;
                if (filenames.Count() > 0) count = filenames.Last() + 1;
                Filename = System.IO.Path.ChangeExtension(FilenameRoot + GetFilenameNumericPortion(count), Ext);
                // Creates an empty file at once so the next scan already counts this number; the
                // stream is disposed immediately to release the handle.
                using (File.Create(System.IO.Path.Combine(Globals.AttachmentsPath, Filename)))
                {
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to format the number; here 13 simply becomes 13.
        /// </summary>
        protected virtual String GetFilenameNumericPortion(long count)
        {
            return count.ToString();
        }
        /// <summary>
        /// Returns the FileName column for FileId, or an empty string when no row matches.
        /// </summary>
        protected virtual String GetFilenameFromDB()
        {
            string sql = "SELECT ID, FileName FROM Attachments WHERE ID = ?";
            using (OleDbConnection attachmentsConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                attachmentsConn.Open();
                using (OleDbCommand attachmentsCommand = new OleDbCommand(sql, attachmentsConn))
                {
                    attachmentsCommand.CommandType = System.Data.CommandType.Text;
                    attachmentsCommand.Parameters.AddWithValue("ID", FileId);
                    using (OleDbDataReader reader = attachmentsCommand.ExecuteReader())
                    {
                        if (reader.Read()) return (string)reader["FileName"];
                    }
                }
            }
            return "";
        }

        private void InsertMetadata(string duid, Session session)
        {
            // Kept before FileId is replaced, since MobileFiles must store both the temporary and
            // the server id.
            long clientTempFileId = FileId;
            ForceValidMetadata();

            string sql = "INSERT INTO Attachments (DateAdded, [Description], Reference, AttachType, UserId, FileName) VALUES(?,?,?,?,?,?)";
            using (OleDbConnection attachmentsConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                attachmentsConn.Open();
                using (OleDbCommand attachmentsCommand = new OleDbCommand(sql, attachmentsConn))
                {
                    attachmentsCommand.CommandType = System.Data.CommandType.Text;
                    attachmentsCommand.Parameters.AddWithValue("DateAdded", DateAdded);
                    attachmentsCommand.Parameters.AddWithValue("[Description]", FileDescription);
                    attachmentsCommand.Parameters.AddWithValue("Reference", Reference);
                    attachmentsCommand.Parameters.AddWithValue("AttachType", Ext);
                    attachmentsCommand.Parameters.AddWithValue("UserId", session.EmplId);
                    attachmentsCommand.Parameters.AddWithValue("FileName", Filename);
                    attachmentsCommand.ExecuteNonQuery();
                    // The id of the row this connection just inserted, whatever other inserts run
                    // beside it.
                    attachmentsCommand.CommandText = "SELECT @@IDENTITY";
                    FileId = Convert.ToInt64(attachmentsCommand.ExecuteScalar());
                }
            }

            // This link row needs the new server FileId, so it follows the first insert; it uses a
            // separate connection, so the Attachments row is already committed when it runs.
            sql = "INSERT INTO MobileFiles (DeviceId, FileId, MobileFileInt) VALUES(?,?,?)";
            using (OleDbConnection mobileFilesConn = new OleDbConnection(DataSetup.PremiumConnString))
            {
                mobileFilesConn.Open();
                using (OleDbCommand mobileFilesCommand = new OleDbCommand(sql, mobileFilesConn))
                {
                    mobileFilesCommand.CommandType = System.Data.CommandType.Text;
                    mobileFilesCommand.Parameters.AddWithValue("DeviceId", duid);
                    mobileFilesCommand.Parameters.AddWithValue("FileId", FileId);
                    mobileFilesCommand.Parameters.AddWithValue("MobileFileInt", clientTempFileId);
                    mobileFilesCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A missing row makes ExecuteScalar return null, which Convert.ToInt64 turns into 0, so
        /// only a positive stored id counts as already saved.
        /// </summary>
        private bool GetLinkToSavedData(string duid)
        {
            string sql = "SELECT FileId FROM MobileFiles WHERE DeviceId = ? AND MobileFileInt = ?";
            using (OleDbConnection mobileFilesConn = new OleDbConnection(DataSetup.PremiumConnString))
            {
                mobileFilesConn.Open();
                using (OleDbCommand mobileFilesCommand = new OleDbCommand(sql, mobileFilesConn))
                {
                    mobileFilesCommand.CommandType = System.Data.CommandType.Text;
                    mobileFilesCommand.Parameters.AddWithValue("DeviceId", duid);
                    mobileFilesCommand.Parameters.AddWithValue("MobileFileInt", FileId);
                    long newFileId = Convert.ToInt64(mobileFilesCommand.ExecuteScalar());
                    if (newFileId > 0)
                    {
                        FileId = newFileId;
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Example: an empty description becomes the current date text, and a 60-character one
        /// keeps its first 50. DateAdded uses the server's current culture format.
        /// </summary>
        private void ForceValidMetadata()
        {
            DateAdded = DateTime.Now.ToString();
            if (String.IsNullOrEmpty(FileDescription))
                FileDescription = DateAdded;
            else
            {
                if (FileDescription.Length > 50)
                    FileDescription = FileDescription.Substring(0, 50);
            }
        }

        /// <summary>
        /// Returns files for one Reference, newest DateAdded first; when no row matches it returns
        /// null rather than an empty list.
        /// </summary>
        internal static List<FileHandler> GetFilesByReference(string reference)
        {
            List<FileHandler> fileList = null;
            string sql = @"SELECT ID, DateAdded, Reference, Description, FileName, AttachType
                                FROM Attachments
                                WHERE Reference = ?
                                ORDER BY DateAdded DESC";
            using (OleDbConnection attachmentsConn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                attachmentsConn.Open();
                using (OleDbCommand attachmentsCommand = new OleDbCommand(sql, attachmentsConn))
                {
                    attachmentsCommand.CommandType = System.Data.CommandType.Text;
                    attachmentsCommand.Parameters.AddWithValue("Reference", reference);
                    using (OleDbDataReader reader = attachmentsCommand.ExecuteReader())
                    {
                        // The first row creates the list and the loop adds the rest.
                        if (reader.Read())
                        {
                            fileList = new List<FileHandler>();
                            fileList.Add(new FileHandler(reader));
                        }
                        while (reader.Read())
                        {
                            fileList.Add(new FileHandler(reader));
                        }
                    }
                }
            }
            return fileList;
        }
    }
    /// <summary>
    /// Inherits all behavior, including the AU filename root; listed as a KnownType on FileHandler
    /// for serialization.
    /// </summary>
    public class VehicleFileHandler : FileHandler
    {  
        public VehicleFileHandler() : base() 
        { 
        }
    }
}
