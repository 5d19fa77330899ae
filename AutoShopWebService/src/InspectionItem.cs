/*
 * Maps one row of the Inspection table to a serializable item and writes items back, either as new
 * rows under a work order or as updates to existing rows. The reader constructor fills the fields
 * and builds two file handlers, one for the icon and one for the picture. SaveNew first calls
 * PrepareForSaveNew, which points the picture handler at this work order and may reserve a
 * filename and copy a template image, then inserts the row. Update settles the picture's filename,
 * or deletes the picture, before it updates Urgency, Comments and InspectPic. Both run on the
 * caller's connection and transaction and raise a web fault unless exactly one row changes.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using log4net;

namespace AutoShopWebService {
  [DataContract]
  public class InspectionItem {
    private static readonly ILog log = LogManager.GetLogger(typeof(InspectionItem));

    [DataMember] public string WONumber { get; set; }
    [DataMember] public int ItemNumber { get; set; }
    /// <summary>
    /// Built with the reserved flag set and saved through its standard filename, unlike ItemFile,
    /// which is saved by its own Filename.
    /// </summary>
    [DataMember] public InspectionFileHandler Icon { get; set; }
    [DataMember] public string ItemDescription { get; set; }
    [DataMember] public int Status { get; set; }
    [DataMember] public string Comments { get; set; }
    [DataMember] public InspectionFileHandler ItemFile { get; set; }
    [DataMember] public int ServiceNo { get; set; }
    /// <summary>
    /// WasFileAdded and WasFileReplaced mark a user-supplied picture. They decide whether a new
    /// save reserves a fresh filename without copying the template image, and whether InspectPicS
    /// is reset to 100.
    /// </summary>
    [DataMember] public Boolean WasFileAdded { get; set; }
    [DataMember] public Boolean WasFileReplaced { get; set; }

    /// <summary>
    /// The last argument to each file handler is true when the InspectIcon or InspectPic column is
    /// null or empty.
    /// </summary>
    public InspectionItem(OleDbDataReader reader, bool isTemplate, int inspectNum) {
      WONumber = (string) reader["OrderNumber"];
      ItemNumber = Convert.ToInt32(reader["InspectNo"]);
      ItemDescription = reader["Description"] as string;
      // Null comments become an empty string, and any padding is trimmed.
      Comments = ((reader["Comments"] as string) ?? "").Trim();
      ServiceNo = reader["ServiceNo"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ServiceNo"]);
      Icon = new InspectionFileHandler(WONumber, ItemNumber, inspectNum, 
        Globals.JpgExt, true /*filename*/, true /* isReserved */, string.IsNullOrEmpty(reader["InspectIcon"] as string));
      ItemFile = new InspectionFileHandler(WONumber, ItemNumber, inspectNum,
        Globals.JpgExt, false /*filename*/, false /* isReserved */, string.IsNullOrEmpty(reader["InspectPic"] as string));
      // Templates skip Urgency, so their Status stays 0.
      if (!isTemplate) {
        Status = reader["Urgency"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Urgency"]);
      }
    }

    /// <summary>
    /// Saves the inspection item for the db passed. We don't use th inspect number if the db 
    /// does not have the InspectNum column.
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="stdInspectionNumber"></param>
    /// <param name="passInspectNum"></param>
    /// <param name="inspectNum"></param>
    internal void SaveNew(DBContext dbContext, string stdInspectionNumber, bool passInspectNum, int inspectNum) {
      // Must run before the parameters are bound, because it sets ItemFile.Filename and may turn
      // empty Comments into a space.
      PrepareForSaveNew(stdInspectionNumber, passInspectNum, inspectNum);
      string sql = @"INSERT INTO Inspection(OrderNumber,InspectNo,InspectIcon,[Description],Urgency,Comments,InspectPic,ServiceNo,InspectPicS";
      string valuesSql = @") VALUES(?,?,?,?,?,?,?,?,100";
      string valuesSqlEnd = @")";
      // OleDb placeholders are positional, so the optional InspectNum column goes last in both
      // lists to match the last parameter added. With passInspectNum the statement ends
      // "InspectPicS,InspectNum) VALUES(?,?,?,?,?,?,?,?,100,?)". InspectPicS is always the literal
      // 100.
      if (passInspectNum) {
        sql += ",InspectNum" + valuesSql + ",?" + valuesSqlEnd;
      } else {
        sql += valuesSql + valuesSqlEnd;
      }
      
      int numInserted = 0;
      using (OleDbCommand cmd = new OleDbCommand(sql, dbContext.WOConn, dbContext.WOTrans)) 
      {
        // Parameters are added in the same order as the column list, because the names given here
        // do not bind anything.
        cmd.Parameters.AddWithValue("OrderNumber", WONumber);
        cmd.Parameters.AddWithValue("InspectNo", ItemNumber);
        cmd.Parameters.AddWithValue("InspectIcon", (Icon == null || Icon.IsEmpty) ? "" : Icon.GetStdFilename(stdInspectionNumber));
        cmd.Parameters.AddWithValue("Description", ItemDescription);
        cmd.Parameters.AddWithValue("Urgency", Status);
        cmd.Parameters.AddWithValue("Comments", Comments);
        cmd.Parameters.AddWithValue("InspectPic", (ItemFile == null || ItemFile.IsEmpty) ? "" : ItemFile.Filename);
        cmd.Parameters.AddWithValue("ServiceNo", ServiceNo);
        if (passInspectNum) {
          cmd.Parameters.AddWithValue("InspectNum", inspectNum);
        }
        cmd.CommandType = CommandType.Text;
        numInserted = cmd.ExecuteNonQuery();
      }
      // Any count other than one inserted row is logged and returned to the caller as a 500 fault.
      if (numInserted != 1) {
        log.Error("Failed to add new inspection item [" + ItemNumber + "] for wo [" + WONumber + "] and inspectNum [" + inspectNum + "].");
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to save the inspection."), HttpStatusCode.InternalServerError);
      }
    }
    
    /// <summary>
    /// Updates an inspection item given the passed in connection info.
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="dbHasInspectNum"></param>
    /// <param name="inspectNum"></param>
    internal void Update(DBContext dbContext, bool dbHasInspectNum, int inspectNum) {
      // An empty or missing picture clears InspectPic, and any file the handler still points at is
      // deleted. A picture with no filename yet gets one reserved before it is saved.
      if (ItemFile == null || ItemFile.IsEmpty) {
        if (ItemFile != null)
          ItemFile.Delete(); // Just in case there is a file to delete even though the passed in info think there is not (sanity check?).
        ItemFile = null;
      } else if (String.IsNullOrEmpty(ItemFile.Filename)) {
        ItemFile.UpdateReserveFilename();
      }
      if (String.IsNullOrEmpty(Comments)) {
        Comments = " ";
      }
      
      string sql = @"UPDATE Inspection SET Urgency = ?, Comments = ?, InspectPic = ?";
      // InspectPicS goes back to 100 whenever the picture was added, replaced or removed.
      // Otherwise the stored value is kept.
      if (WasFileAdded || WasFileReplaced || ItemFile == null || ItemFile.IsEmpty) {
        sql += ", InspectPicS = 100";
      }
      sql += " WHERE OrderNumber = ? AND InspectNo = ?";
      string numClause;
      if (dbHasInspectNum) {
        // For inspection 1 the clause also matches rows whose InspectNum is null, so rows written
        // without that column are still found.
        if (inspectNum == 1) {
          numClause = " AND (InspectNum = ? OR InspectNum IS NULL)";
        } else {
          numClause = "AND InspectNum = ?";
        }
        sql += numClause;
      }
      
      int numUpdated = 0;
      using (OleDbCommand cmd = new OleDbCommand(sql, dbContext.WOConn, dbContext.WOTrans)) 
      {
        // Parameter order follows the placeholders: the SET values, then OrderNumber and
        // InspectNo, then InspectNum only when that clause was added.
        cmd.Parameters.AddWithValue("Urgency", Status);
        cmd.Parameters.AddWithValue("Comments", Comments);
        cmd.Parameters.AddWithValue("InspectPic", (ItemFile == null || ItemFile.IsEmpty) ? "" : ItemFile.Filename);
        cmd.Parameters.AddWithValue("OrderNumber", WONumber);
        cmd.Parameters.AddWithValue("InspectNo", ItemNumber);
        if (dbHasInspectNum) {
          cmd.Parameters.AddWithValue("InspectNum", inspectNum);
        }
        cmd.CommandType = CommandType.Text;
        numUpdated = cmd.ExecuteNonQuery();
      }
      if (numUpdated != 1) {
        log.Error("Failed to update inspection item number [" + ItemNumber + "] for wo [" + WONumber + "] and inspectNum [" + inspectNum + "].");
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to save the inspection."), HttpStatusCode.InternalServerError);
      }
    }

    /// <summary>
    /// Prepares both file handlers and the comments for insertion under this item's work order.
    /// </summary>
    private void PrepareForSaveNew(string stdInspectionNumber, bool passInspectNum, int inspectNum)
    {
      if (passInspectNum) {
        ItemFile.InspectNum = inspectNum;
        Icon.InspectNum = inspectNum;
      }
      // The template's standard filename is taken before the handler is taken off the template and
      // its Filename is cleared, so it still names the source image.
      string templateItemFile = ItemFile.GetStdFilename(stdInspectionNumber);
      ItemFile.IsOnTemplate = false;
      ItemFile.Filename = "";
      ItemFile.WONumber = Icon.WONumber = WONumber;

      // Reservation is NO LONGER!!! determined by copying from the template directory.  The reason is that manually
      // updated images were not being found in the appropriate directory in some cases because they were not
      // in standard directories.  Therefore we must differentiate between user entered images and template images.
      // A flag to say user added the item is the easiest.
      if ((WasFileAdded || WasFileReplaced) && (String.IsNullOrEmpty(ItemFile.Filename)))
      {
        // A user-supplied picture only needs a new reserved name, and nothing is copied.
        ItemFile.UpdateReserveFilename();
      }
      else if (ItemFile != null && !ItemFile.IsEmpty && !String.IsNullOrEmpty(templateItemFile) && String.IsNullOrEmpty(ItemFile.Filename)) {
        // Otherwise a non-empty item whose template has an image gets a reserved name, and the
        // template file is copied onto that name.
        ItemFile.UpdateReserveFilename();
        FileWorker.CopyFile(templateItemFile, ItemFile.IsWinworksSysFile, ItemFile.Filename, false);
      }
      // Blank comments are saved as a single space, as in Update.
      if (String.IsNullOrEmpty(Comments)) {
        Comments = " ";
      }
    }
  }
}
