/*
 * Serves vehicle lookup data as JSON POST endpoints, each of which validates the session first.
 * Vehicle searches and saves go through VehicleDBWorker and Vehicle, and customer names come from
 * the AutoShop database. City and state by zip come from the localities database. Year, make and
 * model lists come from the VehiclesDat database through one shared helper that attaches the
 * caller's command to its own connection. Vehicle, year and customer lists are sorted here before
 * they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.OleDb;
using System.Data;
using System.ServiceModel.Activation;

namespace AutoShopWebService
{
    public class VehicleService : IVehicleService
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(VehicleService));

        /// <summary>
        /// Returns a list of vehicles that match the vin, license plate and/or customer name
        /// passed in. The parameters are ORed together.
        /// </summary>
        /// <param name="vin"></param>
        /// <param name="licPlate"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "vehicles")]
        public List<Vehicle> GetVehicles(string vin, string licPlate, string name, string phone, string fleet)
        {
            Session.Validate();
            
            VehicleDBWorker dbWorker = new VehicleDBWorker();

            List<Vehicle> vehicles = dbWorker.GetVehicles(vin, licPlate, name, phone, fleet);

            // sort by customer name and return
            return vehicles.OrderBy(v => v.Customer.Name).ToList();
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "year")]
        public List<string> GetVehicleYears()
        {
            Session.Validate();

            // Only rows with VTYPE 0 are listed; the make and model queries use the same filter,
            // so the three lists agree.
            string strSQL = "SELECT DISTINCT YEAR FROM Vehicles_List WHERE VTYPE = 0";
            // The command is created without a connection; GetInfoFromVehiclesDatDB attaches one
            // and opens it.
            using (OleDbCommand cmd = new OleDbCommand(strSQL))
            {
                // sort DESC
                return GetInfoFromVehiclesDatDB(cmd, "YEAR").OrderByDescending(x => x).ToList();
            }
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "make")]
        public List<string> GetVehicleMakes(string year)
        {
            Session.Validate();

            string strSQL = "SELECT DISTINCT MAKE FROM Vehicles_List WHERE VTYPE = 0 AND YEAR = ?";
            using (OleDbCommand cmd = new OleDbCommand(strSQL))
            {
                cmd.Parameters.AddWithValue("YEAR", year);
                // Makes are returned in the order the database yields them, without sorting.
                return GetInfoFromVehiclesDatDB(cmd, "MAKE");
            }
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "models")]
        public List<string> GetVehicleModels(string year, string make)
        {
            Session.Validate();

            string strSQL = "SELECT DISTINCT MODEL FROM Vehicles_List WHERE VTYPE = 0 AND YEAR = ? AND MAKE = ?";
            using (OleDbCommand cmd = new OleDbCommand(strSQL))
            {
                // OleDb binds parameters by position, not by name, so they must be added in the
                // order of the ? marks: year, then make.
                cmd.Parameters.AddWithValue("YEAR", year);
                cmd.Parameters.AddWithValue("MAKE", make);
                return GetInfoFromVehiclesDatDB(cmd, "MODEL");
            }
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "customers")]
        public List<Customer> GetCustomers(string name)
        {
            Session.Validate();

            List<Customer> customers = new List<Customer>();
            // A null or empty name returns an empty list without querying; otherwise the wildcard
            // pattern would be "%%" and match every customer.
            if (string.IsNullOrEmpty(name))
            {
                return customers;
            }
            string strSQL = "SELECT Name, HomePhone, CustID, Type FROM Customer WHERE Name LIKE ? AND Type <> 'X'";

            using (OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(strSQL, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    // The name is wrapped in % wildcards for a contains match, e.g. "smi" becomes
                    // "%smi%" and matches any name with smi anywhere in it; rows with Type 'X' are
                    // excluded by the query.
                    cmd.Parameters.AddWithValue("Name", "%" + name + "%");
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Customer customer = new Customer(rdr);
                            customers.Add(customer);
                        }
                    }
                }
            } // close using

            // sorted by Name
            return customers.OrderBy(c => c.Name).ToList();
        }


        [WebInvoke( Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "allowvindecode" )]
        public int AllowVinDecode()
        {
            Session.Validate();
            // The enum result of ShouldAllowCarfax is returned as its integer value.
            return (int)ServerService.ShouldAllowCarfax();
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "citiesstatezip")]
        public List<string> GetCitiesState(string zip)
        {
            Session.Validate();

            List<string> results = new List<string>();
            // When the command-line setting disables the lookup, an empty list is returned without
            // touching the database.
            if (!GARSAVOCmdLine.AllowCityStateLookup)
            {
                return results;
            }

            using (OleDbConnection conn = new OleDbConnection(DataSetup.LocalitiesConnString))
            {
                string strSQL = "SELECT City, State FROM ZipCodes WHERE Zip=?";
                using (OleDbCommand cmd = new OleDbCommand(strSQL, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    // A null zip is sent as an empty string, so the parameter always has a value.
                    cmd.Parameters.AddWithValue("Zip", zip ?? "");
                    conn.Open();
                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        // The result holds the state from the first row, followed by the city from
                        // every row: rows (CityA, ST) and (CityB, ST) give [ST, CityA, CityB].
                        // States from later rows are not kept, and no rows gives an empty list.
                        bool gotState = true;
                        while (rdr.Read())
                        {
                            if (gotState)
                            {
                                results.Add((string)rdr["State"]);
                                gotState = false;
                            }
                            results.Add((string)rdr["City"]);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Shared by the year, make and model endpoints: it binds the caller's command to a new
        /// VehiclesDat connection, reads the named column from each row and skips DBNull values.
        /// The connection is closed here, but the caller still owns the command and disposes it.
        /// </summary>
        private List<string> GetInfoFromVehiclesDatDB(OleDbCommand command, string listType)
        {
            List<string> resultList = new List<string>();
            using (OleDbConnection conn = new OleDbConnection(DataSetup.VehiclesDatConnString))
            {
                command.CommandType = CommandType.Text;
                command.Connection = conn;
                conn.Open();
                using (OleDbDataReader rdr = command.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (rdr[listType] != DBNull.Value)
                        {
                            resultList.Add((string)rdr[listType]);
                        }
                    }
                }
            }
            return resultList;
        }

        [WebInvoke( Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "vehicleupload" )]
        public string UploadVehicle(Vehicle vehicle)
        {
            Session.Validate();
            // Save is evaluated before CustomerId is read, so the reply holds Save's result, then
            // the IdDelimiter character, then the customer id as it stands after saving.
            return vehicle.Save() + Globals.IdDelimiter + vehicle.Customer.CustomerId;
        }

    } // end class
} // end namespace
