/*
 * Searches task definitions in the shop data database and holds shop-wide defaults for new tasks.
 * Standard tasks and sublets are found by a substring match on the description and capped at 25
 * results. Standard tasks are rows with VendID STDTASK; sublets are rows with any other VendID,
 * joined to their supplier. SetNewTaskDefaults fills the static default fields from the ini
 * settings and the Employees table, and those values are shared by all callers until it runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace AutoShopWebService
{
    public class TaskDataWorker
    {
        #region Public Methods

        /// <summary>
        /// Static, so one value serves the whole process; each keeps its default until
        /// SetNewTaskDefaults runs.
        /// </summary>
        public static string DefaultTechID;
        public static int DefaultHazWasteType;
        public static string MenuPricingSourceField;
        
        /// <summary>
        /// Returns up to 25 valid standard tasks whose description contains the text. Each task's
        /// parts are priced by the field Part.GetPriceField picks for priceType, and the list is
        /// then sorted by Name in memory.
        /// </summary>
        public List<Job> GetStandardTasks(string description, string priceType)
        {
            var tasks = new List<Job>();
            var priceField = Part.GetPriceField(priceType);
            
            var cmdText = @"SELECT TaskID, TaskDescription, ServiceNo, DetailedDesc, EstHours, Rate, LaborTaxable, PartGroup, FlatRate, VendID, PriceLock
                            FROM Tasks
                            WHERE VendID = 'STDTASK' AND TaskDescription LIKE ?
                            ORDER BY TaskDescription";

            using (var conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(cmdText, conn))
                {
			    	cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("TaskDescription", "%" + description + "%");
					using (var reader = cmd.ExecuteReader())
					{
				        // Reading stops at 25 tasks; a row Task.IsValidReader rejects is skipped.
				        while (tasks.Count < 25 && reader.Read())
					    {
					        if (!Task.IsValidReader(reader))
					            continue;
					        var newTask = new Task(reader, priceType, true);
                            newTask.PopulatePartsForStandardTask(priceField);
					        tasks.Add(newTask);
					    }
					}
				}
			}
            return tasks.OrderBy(t => t.Name).ToList();
        }

        /// <summary>
        /// Returns up to 25 sublets, each a task of a real supplier with that supplier's details
        /// joined in, in the order the database returns them.
        /// </summary>
        public List<Job> GetStandardSublets(string description)
        {
            var sublets = new List<Job>();
            var cmdText = @"SELECT t.TaskID, t.TaskDescription, t.ServiceNo, t.DetailedDesc, t.EstHours, t.Rate, t.LaborTaxable, t.VendID,
                                s.SupplierName, s.SuppID, s.Address1, s.Address2, s.City, s.State, s.Zip, s.Phone, s.Contact, s.FAX, s.Comments, s.AcctNo, s.CustID
                            FROM Tasks t INNER JOIN Supplier s on t.VendID = s.SuppID
                            WHERE t.VendID <> 'STDTASK' AND t.TaskDescription LIKE ?";
            using (var conn =new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(cmdText, conn))
                {
			    	cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("TaskDescription", "%" + description + "%");
					using (var reader = cmd.ExecuteReader())
					{
				        while (reader.Read() && sublets.Count < 25)
					    {
					        var newSub = new Sublet(reader, true);
					        sublets.Add(newSub);
					    }
					}
				}
			}
            return sublets;
        }
        
        public static void SetNewTaskDefaults(DBContext dbContext)
        {
            SetDefaultTechId(GARSAVOIniFile.DefTech, dbContext);
            DefaultHazWasteType = GARSAVOIniFile.HazWasteType;
            // MenuPricing on stores "M"; off stores "0".
            MenuPricingSourceField = (GARSAVOIniFile.MenuPricing) ? "M" : "0";
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Looks up an active employee (Status above '0', compared as text) by name, using the auto
        /// connection and transaction of dbContext. When no employee matches, or the ID is empty, a
        /// fixed fallback ID is stored instead.
        /// </summary>
        private static void SetDefaultTechId(string emplName, DBContext dbContext)
        {
            var cmdText = "SELECT Name, IDNumber FROM Employees WHERE Status > '0' AND Name = ?";
            var defTechID = "";

            using (var cmd = new OleDbCommand(cmdText, dbContext.AutoConn, dbContext.AutoTrans))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("Name", emplName);

                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        defTechID = reader["IDNumber"] as string;
                    }
                }
            }
            DefaultTechID = String.IsNullOrEmpty(defTechID) ? "000-00-0000" : defTechID;
        }
        #endregion

    }
}
