/*
 * Looks up vehicles, joined with their owning customers, in the AutoShop database, either by one
 * search field or by vehicle id. When the configured version is 7.2 or later, the queries
 * left-join the Attachments table, so one vehicle can span several rows, one per attachment.
 * GetFileList walks those rows to build each vehicle's file list, putting a main image first when
 * one exists. Search results are ordered so that a vehicle's rows are adjacent, which lets the
 * reader move past one vehicle's attachments before the next vehicle is built. Vehicles whose
 * profile type or customer type is 'X' are excluded.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace AutoShopWebService
{
   public class VehicleDBWorker
   {
      #region Vehicle Search
		/// <summary>
		/// Only the first non-empty value among vin, licPlate, name, phone and fleet is used, as a
		/// contains match. With none given, the result is an empty list and no database call is
		/// made. At most 25 vehicles are returned.
		/// </summary>
		public List<Vehicle> GetVehicles(string vin, string licPlate, string name, string phone, string fleet)
		{
			List<Vehicle> foundVehicles = new List<Vehicle>();

         string paramName;
         string paramVal;

         string cmdMid = GetVehiclesWhereClause(vin, licPlate, name, phone, fleet, out paramName, out paramVal);
         if(cmdMid == string.Empty)
         {
            return foundVehicles;
         }

         bool supportsFiles = DoesDatabaseSupportFiles();

         string cmdText = GetVehiclesCommand(supportsFiles, cmdMid);

			using(OleDbConnection dbConnection = new OleDbConnection(DataSetup.AutoShopConnString))
         {
				dbConnection.Open();

				using(OleDbCommand dbCommand = new OleDbCommand(cmdText, dbConnection))
				{
					dbCommand.CommandType = System.Data.CommandType.Text;
					// OleDb binds '?' placeholders by position, so paramName only labels the
					// single parameter.
					dbCommand.Parameters.AddWithValue(paramName, paramVal);

					using(OleDbDataReader dbReader = dbCommand.ExecuteReader())
					{
						// hasData carries the reader position between loop passes. With files,
						// GetFileList has already read past the current vehicle's attachment rows
						// and reports whether a row for the next vehicle is waiting, so the loop
						// must not call Read again.
						bool hasData = dbReader.Read();
						while(hasData && foundVehicles.Count < 25)
						{
							Vehicle v = new Vehicle(dbReader);
							if(supportsFiles)
							{
								v.Files = GetFileList(v.VehicleId, dbReader, out hasData);
							}
							else
							{
								hasData = dbReader.Read();
							}
							foundVehicles.Add(v);
                  }
               }
            }
         }
			return foundVehicles;
      }

		/// <summary>
		/// Returns null when no row passes the filters. Because the query matches one AutoID, every
		/// remaining attachment row belongs to this vehicle, and the two-argument GetFileList can
		/// read to the end.
		/// </summary>
		internal Vehicle GetVehicleByID(string autoID)
		{
         // query Automobile table
			bool supportsFiles = DoesDatabaseSupportFiles();
         string cmdText = GetVehicleByIdCommand(supportsFiles);

			using(OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
         {
				conn.Open();
				using(OleDbCommand cmd = new OleDbCommand(cmdText, conn))
				{
					cmd.CommandType = System.Data.CommandType.Text;
               cmd.Parameters.AddWithValue("AutoID", autoID);
					using(OleDbDataReader reader = cmd.ExecuteReader())
					{
						if(reader.Read())
						{
							Vehicle v = new Vehicle(reader);
							if(supportsFiles)
							{
								v.Files = GetFileList(v.VehicleId, reader);
							}
							return v;
                  }
               }
            }
         }

         return null;
      }

		internal bool IsVehicleFound(string vehicleId)
		{
         // The query without attachments is used, so the answer only depends on whether at least
         // one filtered row exists.
         var cmdText = GetVehicleByIdCommand(false);

			using(OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
         {
				conn.Open();
				using(OleDbCommand cmd = new OleDbCommand(cmdText, conn))
				{
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.Parameters.AddWithValue("AutoID", vehicleId);
					using(OleDbDataReader reader = cmd.ExecuteReader())
					{
						return reader.Read();
					}
				}
         }
      }

      /// <summary>
      /// Expects the reader to sit on the vehicle's first row and reads every remaining row as an
      /// attachment, so it fits only a reader whose rows all belong to one vehicle. A null
      /// attachment ID on the first row means the left join found no attachment.
      /// </summary>
      internal static List<FileHandler> GetFileList(string vehicleId, OleDbDataReader reader)
		{
         var fileList = new List<FileHandler>();

         if(Vehicle.VehicleHasMainImage(vehicleId))
         {
            fileList.Add(new FileHandler(vehicleId));
         }
         if(reader["ID"] != DBNull.Value)
         {
            fileList.Add(new FileHandler(reader));
         }
         while(reader.Read())
         {
            fileList.Add(new FileHandler(reader));
         }

         return fileList;
         }

      /// <summary>
      /// For example, "7.1" gives false, while "7.2" or "10" gives true. A version string that does
      /// not parse as a decimal also gives false.
      /// </summary>
      internal bool DoesDatabaseSupportFiles()
      {
         decimal asVersion;
         return decimal.TryParse(Globals.GarsavoVersion, out asVersion) && asVersion >= 7.2m;
         }

      private string GetVehicleByIdCommand(bool supportsFiles)
      {
         if(supportsFiles)
         {
            // An attachment belongs to a vehicle when its Reference is "AU" followed by the
            // AutoID. Attachments come newest first.
            return @"SELECT a.AutoVIN, a.AutoLicPlate, a.CustID, a.AutoID, a.AutoModel, a.AutoMake, a.AutoYear, a.AutoLastIn, a.AutoMileage, a.ProdDate, a.Fleet, a.State,
                                c.Name, c.HomePhone, c.WorkPhone, c.CustID, c.Type,
                                att.ID, att.DateAdded, att.Description, att.Reference, att.AttachType, att.UserID, att.FileName
                                FROM (Automobile a 
                                    INNER JOIN Customer c on a.CustID = c.CustID)
                                    LEFT OUTER JOIN Attachments att on att.Reference = 'AU' + a.AutoID
                                WHERE a.AutoID = ? AND a.ProfileType <> 'X' AND c.Type <> 'X'
                                ORDER BY att.DateAdded DESC";
         }
         else
         {
            return @"SELECT a.AutoVIN, a.AutoLicPlate, a.CustID, a.AutoID, a.AutoModel, a.AutoMake, a.AutoYear, a.AutoLastIn, a.AutoMileage, a.ProdDate, a.Fleet, a.State,
                                c.Name, c.HomePhone, c.WorkPhone, c.CustID, c.Type
                                FROM (Automobile a 
                                    INNER JOIN Customer c on a.CustID = c.CustID)
                                WHERE a.AutoID = ? AND a.ProfileType <> 'X' AND c.Type <> 'X'";
         }
      }

      private string GetVehiclesCommand(bool supportsFiles, string cmdMid)
      {
         if(supportsFiles)
         {
            // Sorting by customer name and then AutoID keeps each vehicle's attachment rows
            // together, which the reading loop in GetVehicles relies on.
            return @"SELECT a.AutoVIN, a.AutoLicPlate, a.CustID, a.AutoID, a.AutoModel, a.AutoMake, a.AutoYear, a.AutoLastIn, a.AutoMileage, a.ProdDate, a.Fleet, a.State,
                                c.Name, c.HomePhone, c.WorkPhone, c.CustID, c.Type,
                                att.ID, att.DateAdded, att.Description, att.Reference, att.AttachType, att.FileName
                                FROM (Automobile a 
                                    INNER JOIN Customer c on a.CustID = c.CustID)
                                    LEFT OUTER JOIN Attachments att on att.Reference = 'AU' + a.AutoID
                                WHERE " + cmdMid + @" AND a.ProfileType <> 'X' AND c.Type <> 'X'
                                ORDER BY c.Name ASC, a.AutoID, att.DateAdded DESC";
         }
         else
         {
            return @"SELECT a.AutoVIN, a.AutoLicPlate, a.CustID, a.AutoID, a.AutoModel, a.AutoMake, a.AutoYear, a.AutoLastIn, a.AutoMileage, a.ProdDate, a.Fleet, a.State,
                                c.Name, c.HomePhone, c.WorkPhone, c.CustID, c.Type
                                FROM (Automobile a 
                                    INNER JOIN Customer c on a.CustID = c.CustID)
                                WHERE " + cmdMid + @" AND a.ProfileType <> 'X' AND c.Type <> 'X'
                                ORDER BY c.Name ASC";
         }
      }

      /// <summary>
      /// Checks the fields in the order vin, licPlate, name, phone, fleet. For example, name "smi"
      /// gives the clause "c.Name LIKE ?" and the value "%smi%". A phone search looks only at
      /// HomePhone. An empty return tells the caller that no criterion was given.
      /// </summary>
      private string GetVehiclesWhereClause(string vin, string licPlate, string name, string phone, string fleet, out string paramName, out string paramVal)
      {
			if(!string.IsNullOrEmpty(vin))
			{
            paramName = "a.AutoVIN";
            paramVal = "%" + vin + "%";
            return "a.AutoVIN LIKE ?";
			}
			else if(!string.IsNullOrEmpty(licPlate))
			{
            paramName = "a.AutoLicPlate";
            paramVal = "%" + licPlate + "%";
            return "a.AutoLicPlate LIKE ?";
			}
			else if(!string.IsNullOrEmpty(name))
			{
            paramName = "c.Name";
            paramVal = "%" + name + "%";
            return "c.Name LIKE ?";
			}
			else if(!string.IsNullOrEmpty(phone))
			{
            paramName = "c.HomePhone";
            paramVal = "%" + phone + "%";
            return "c.HomePhone LIKE ?";
         }
			else if(!string.IsNullOrEmpty(fleet))
			{
            paramName = "a.Fleet";
            paramVal = "%" + fleet + "%";
            return "a.Fleet LIKE ?";
         }
			else
			{
            paramName = string.Empty;
            paramVal = string.Empty;
            return string.Empty;
      }
      }

      /// <summary>
      /// Stops at the first row whose AutoID differs and leaves the reader there with didRead true,
      /// so the caller can build the next vehicle from that row. didRead false means the reader is
      /// exhausted.
      /// </summary>
      private static List<FileHandler> GetFileList(string vehicleId, OleDbDataReader reader, out bool didRead)
      {
         var fileList = new List<FileHandler>();

         if(Vehicle.VehicleHasMainImage(vehicleId))
         {
            fileList.Add(new FileHandler(vehicleId));
         }
         if(reader["ID"] !=  DBNull.Value)
         {
            fileList.Add(new FileHandler(reader));
         }
         didRead = reader.Read();
         while(didRead && (string)reader["AutoID"] == vehicleId)
         {
            fileList.Add(new FileHandler(reader));
            didRead = reader.Read();
         }
         return fileList;
      }

      #endregion
   }
}
