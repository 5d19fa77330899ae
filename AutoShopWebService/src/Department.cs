/*
 * Reads departments from the Departments table in the ShopData database. Each lookup opens its own
 * connection and maps rows through the reader constructor. Only rows with Status 'Active' are ever
 * returned. GetDepartmentById can fall back to GetDefaultDepartment, which raises a
 * WebFaultException with HTTP 500 when no active default exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data.OleDb;
using System.ServiceModel.Web;
using System.Net;

namespace AutoShopWebService
{
    [DataContract]
    public class Department
    {
        [DataMember]
        public int DeptId { get; set; }
        [DataMember]
        public string DepartmentName { get; set; }

        /// <summary>
        /// Expects DeptID and DeptName columns. Convert.ToInt32 accepts any numeric column type,
        /// but a DBNull DeptName throws on the cast.
        /// </summary>
        public Department(OleDbDataReader reader)
        {
            DeptId = Convert.ToInt32(reader["DeptID"]);
            DepartmentName = (string)reader["DeptName"];
        }

        /// <summary>
        /// Returns an empty list, not null, when there are no active departments; results are
        /// sorted by name.
        /// </summary>
        public static List<Department> GetActiveDepartments()
        {
            List<Department> depts = new List<Department>();
            string sql = "SELECT DeptID, DeptName FROM Departments WHERE Status = 'Active' ORDER BY DeptName";

            using (OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    using (OleDbDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                            depts.Add(new Department(dataReader));
                    }
                }
            }

            return depts;
        }

        /// <summary>
        /// If several active rows are flagged as default, whichever one the reader returns first is
        /// used.
        /// </summary>
        public static Department GetDefaultDepartment()
        {
            string sql = "SELECT DeptID, DeptName FROM Departments WHERE Status = 'Active' AND DefaultDept = True";
            using (OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    using (OleDbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                            return new Department(dataReader);
                    }
                }
            }

            throw new WebFaultException<WinMobileFault>(new WinMobileFault("No default department found."), HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// An ID that exists but is not Active counts as not found. With rollToDefault set, that
        /// case returns the default department, or throws if there is none; otherwise it returns
        /// null.
        /// </summary>
        internal static Department GetDepartmentById(int departmentId, bool rollToDefault = false)
        {
            string sql = @"SELECT DeptID, DeptName FROM Departments WHERE Status = 'Active' AND DeptID = ?";
            using (OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("DeptID", departmentId);
                    using (OleDbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                            return new Department(dataReader);
                    }
                }
            }
            if(rollToDefault)
                return GetDefaultDepartment();
            else
                return null;
        }
    }
}
