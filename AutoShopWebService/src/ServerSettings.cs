/*
 * Builds the settings a client receives at login. The constructor logs in through Session.Login,
 * then fills the data-contract properties for serialization: shop values from GARSAVOIniFile,
 * version strings from Globals, and the default department and vendor lookups. It also loads an
 * abbreviation table from autotext.asd in the data directory when that file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AutoShopWebService
{
    [DataContract]
    public class ServerSettings
    {
        [DataMember]
        public String SessionToken { get; set; }

        [DataMember]
        public string ShopName { get; set; }

        [DataMember]
        public Dictionary<string, string> LaborRates { get; set; }

        [DataMember]
        public Dictionary<string, string> AutoText { get; set; }

        [DataMember]
        public bool AutoDash { get; set; }

        [DataMember]
        public string DefaultAreaCode { get; set; }

        [DataMember]
        public string CarfaxLocCode { get; set; }

        [DataMember]
        public string CarfaxUrl { get; set; }

        [DataMember]
        public string DefaultCity { get; set; }

        [DataMember]
        public string DefaultState { get; set; }

        [DataMember]
        public string DefaultZip { get; set; }

        [DataMember]
        public string ServerVersion { get; set; }

        [DataMember]
        public string ServerDatabaseVersion { get; set; }

        [DataMember]
        public bool AreInspectionsAuthorized { get; set; }

        [DataMember]
        public Department DefaultDepartment { get; set; }

        [DataMember]
        public bool PartsTaxable { get; set; }

        [DataMember]
        public int HazWasteType { get; set; }

        [DataMember]
        public Vendor DefaultVendor { get; set; }

        [DataMember]
        public bool MultiWOInsp { get; set; }

        public ServerSettings(string username, string password, string duid, string appid)
        {
            // A null or empty appid is treated as the mobile app, so Login always receives an app
            // id.
            if (String.IsNullOrEmpty(appid))
            {
                appid = Globals.AppIdMobile;
            }

            string strNotUsed;
            bool authorized;
            // Login runs first; its authorized output becomes AreInspectionsAuthorized further
            // down, and its string output is discarded.
            SessionToken = Session.Login(username, password, duid, appid, out strNotUsed, out authorized);
            ShopName = GARSAVOIniFile.ShopName;
            LaborRates = new Dictionary<string, string> {
                { "Retail", GARSAVOIniFile.RetailRate },
                { "Wholesale", GARSAVOIniFile.WholesaleRate },
                { "Commercial", GARSAVOIniFile.CommercialRate },
                { "Special", GARSAVOIniFile.SpecialRate }
            };
            AutoDash = GARSAVOIniFile.AutoDashBool;
            DefaultAreaCode = GARSAVOIniFile.DefAC;
            CarfaxLocCode = GARSAVOIniFile.CarfaxLocCode;
            CarfaxUrl = ServerService.GetCarfaxURL();
            DefaultCity = GARSAVOIniFile.DefCity;
            DefaultState = GARSAVOIniFile.DefState;
            DefaultZip = GARSAVOIniFile.DefZip;
            DefaultDepartment = Department.GetDefaultDepartment();
            AreInspectionsAuthorized = authorized;
            ServerVersion = Globals.Version;
            ServerDatabaseVersion = Globals.GarsavoVersion;
            PartsTaxable = GARSAVOIniFile.PartsTaxable;
            HazWasteType = GARSAVOIniFile.HazWasteType;
            DefaultVendor = Vendor.GetVendorById(GARSAVOIniFile.DefaultSupplierId);
            if (DefaultVendor == null)
            {
                // use default if not set or currently set to a deleted vendor
                DefaultVendor = Vendor.GetVendorById(Globals.CompanyVendorId);
            }
            MultiWOInsp = GARSAVOIniFile.MultiWOInsp;

            // read in autotext.asd
            string autoTextFilePath = Path.Combine(Globals.DataPath, "autotext.asd");
            string line;
            // When autotext.asd is absent, AutoText is left null rather than empty.
            if (File.Exists(autoTextFilePath))
            {
                AutoText = new Dictionary<string, string>();
                // The file is read as code page 1252, the same encoding used to build the splitter
                // below.
                using (StreamReader file = new StreamReader(autoTextFilePath, Encoding.GetEncoding(1252)))
                {
                    while ((line = file.ReadLine()) != null)
                    {
                        // Replace the Alt+20 byte with an "\n"
                        string splitter = Encoding.GetEncoding(1252).GetString(new byte[] { 182 });
                        if (line.Contains(splitter))
                        {
                            line = line.Replace(splitter, "\n");
                        }
                        // Each line longer than three characters becomes an entry: the first three
                        // characters, upper-cased, form the key and the rest is the text. For
                        // example, "brkCheck brakes" gives key BRK with text "Check brakes";
                        // shorter lines are skipped.
                        if (line.Length > 3)
                        {
                            string abbrev = line.Substring(0,3).ToUpper();
                            // On duplicate keys the first line wins, including keys that differ
                            // only in case, because keys are upper-cased.
                            if (!AutoText.ContainsKey(abbrev))
                            {
                                AutoText.Add(abbrev, line.Substring(3));
                            }
                        }
                    } // end while
                }
            } // end if
        }

    } // end class
} // end namespace
