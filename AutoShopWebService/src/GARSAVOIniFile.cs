/*
 * Keeps process-wide static copies of settings from an INI file and refreshes them on demand
 * rather than on a timer. Every public property getter first calls UpdateValsFromFile, which,
 * under one shared lock, checks the file's last-write time against the start of the last read.
 * When the file is newer, all fields go back to their defaults, then the Main, Misc, Pricing and
 * Data sections are parsed line by line, and one Printing key is read. If the file is missing, the
 * fields keep whatever the last successful read left in them.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Drawing.Imaging;
using Microsoft.VisualBasic;
using System.Linq;
using System.IO;

namespace AutoShopWebService
{
    /// <summary>
    /// Has only static members, so every caller in the process shares the same cached values and
    /// the same read timestamp.
    /// </summary>
    public class GARSAVOIniFile
    {

        // GLOBAL
        public static DateTime LastIniReadTime = DateTime.MinValue;
        /// <summary>
        /// This path is computed once, when the type is first used, so later changes to
        /// Globals.DataPath do not move it. Because the field is public and not readonly, assigning
        /// it points later refreshes at another file.
        /// </summary>
        public static string IniFileFullName = Path.Combine(Globals.DataPath, Globals.GetAutoShopIniFilename());

        private static string shopName = "";
        /// <summary>
        /// Like each property below, this getter refreshes before returning, so every read costs at
        /// least a File.Exists check and a timestamp check while holding the shared lock.
        /// </summary>
        public static string ShopName
        {
            get
            {
                UpdateValsFromFile();
                return shopName;
            }
        }

        private static string autoDash = "";
        public static string AutoDash
        {
            get
            {
                UpdateValsFromFile();
                return autoDash;
            }
        }

        private static string defAC = "";
        public static string DefAC
        {
            get
            {
                UpdateValsFromFile();
                return defAC;
            }
        }

        /// <summary>
        /// Filled from the Main section's PhoneNumber key with everything except digits removed, so
        /// a value of (555) 123-4567 is stored as 5551234567.
        /// </summary>
        private static string carfaxLocCode = "";
        public static string CarfaxLocCode
        {
            get
            {
                UpdateValsFromFile();
                return carfaxLocCode;
            }
        }

        private static string defCity = "";
        public static string DefCity
        {
            get
            {
                UpdateValsFromFile();
                return defCity;
            }
        }

        private static string defState = "";
        public static string DefState
        {
            get
            {
                UpdateValsFromFile();
                return defState;
            }
        }

        private static string defZip = "";
        public static string DefZip
        {
            get
            {
                UpdateValsFromFile();
                return defZip;
            }
        }

        private static string defTech = "";
        public static string DefTech
        {
            get
            {
                UpdateValsFromFile();
                return defTech;
            }
        }

        private static string retailRate = "";
        public static string RetailRate
        {
            get
            {
                UpdateValsFromFile();
                return retailRate;
            }
        }
        private static string wholesaleRate = "";
        public static string WholesaleRate
        {
            get
            {
                UpdateValsFromFile();
                return wholesaleRate;
            }
        }
        private static string commercialRate = "";
        public static string CommercialRate
        {
            get
            {
                UpdateValsFromFile();
                return commercialRate;
            }
        }
        private static string specialRate = "";
        public static string SpecialRate
        {
            get
            {
                UpdateValsFromFile();
                return specialRate;
            }
        }

        /// <summary>
        /// The default is "NO", but a parsed LaborTaxable entry replaces it with "0" when the value
        /// is NO in any case, or "-1" for any other value. Callers can therefore see either form.
        /// </summary>
        private static string defLaborTaxable = "NO";
        public static string DefLaborTaxable
        {
            get { UpdateValsFromFile();  return defLaborTaxable; }
        }

        private static int hazWasteType = 0;
        public static int HazWasteType
        {
            get { UpdateValsFromFile();  return hazWasteType; }
        }

        /// <summary>
        /// Backs the PartsTaxable property declared further down, not the AutoDashBool property
        /// that follows it.
        /// </summary>
        private static bool partsTaxable = false;
        public static bool AutoDashBool
        {
            // Compares the raw AutoDash text with "yes" using current-culture case-insensitive
            // rules, so "YES" gives true while an empty or missing value gives false.
            get { UpdateValsFromFile(); return autoDash.Equals("yes", StringComparison.CurrentCultureIgnoreCase); }
        }

        private static string partsTaxRate = "";
        public static string PartsTaxRate
        {
            get { UpdateValsFromFile(); return partsTaxRate; }
        }

        private static string laborTaxRate = "";
        public static string LaborTaxRate
        {
            get { UpdateValsFromFile(); return laborTaxRate; }
        }

        private static string woNumberingMethod = "";
        public static string WONumberingMethod
        {
            get { UpdateValsFromFile(); return woNumberingMethod; }
        }

        private static string woStartNumber = "";
        public static string WOStartNumber
        {
            get { UpdateValsFromFile(); return woStartNumber; }
        }

        private static bool toUpper = false;
        public static bool ToUpper
        {
            get { UpdateValsFromFile(); return toUpper; }
        }

        private static int vTermID = 0;
        public static int VTermID
        {
            get { UpdateValsFromFile(); return vTermID; }
        }

        public static bool PartsTaxable { get { UpdateValsFromFile(); return partsTaxable; } }

        private static string defaultSupplierId = "";
        public static string DefaultSupplierId
        {
            get { UpdateValsFromFile(); return defaultSupplierId; }
        }

        private static bool multiWOInsp = false;
        public static bool MultiWOInsp
        {
            get { UpdateValsFromFile(); return multiWOInsp; }
        }

        private static bool menuPricing = false;
        private const string PRINTING_SECTION_NAME = "Printing";
        private const string MENU_PRICING_NAME = "MenuPricing";
        public static bool MenuPricing
        {
            get { UpdateValsFromFile(); return menuPricing; }
        }

        /// <summary>
        /// Serializes refreshes so that two threads cannot interleave a reset with a parse and
        /// write fields at the same time.
        /// </summary>
        private static object _fileLock = new object();
        /// <summary>
        /// This method updates the values contained within GARSAVOIniFile that are linked to GARSAVO.ini
        /// Setting the LastIniReadTime to DateTime.MinValue will force a re-read the next time any of the properties are accessed
        /// </summary>
        private static void UpdateValsFromFile()
        {
            // This Monitor.Enter overload sets the flag only once the lock is actually held, so
            // the finally block releases the lock only if it was acquired, even when an exception
            // interrupts the enter.
            bool lockWasTaken = false;
            try 
            {
                System.Threading.Monitor.Enter(_fileLock, ref lockWasTaken);

                // When the file is absent, no reset happens, and the previously parsed values stay
                // in place.
                if (File.Exists(IniFileFullName)) 
                {
                    // The file's write time is compared with the time the last read started, so a
                    // file saved while a read is running is read again.
                    if (LastIniReadTime < File.GetLastWriteTime(IniFileFullName)) 
                    {
                        // The read time is recorded only once parsing is done. If parsing throws,
                        // the next access reads the file again.
                        DateTime readStart = DateTime.Now;
                        // Resets before parsing so that a key deleted from the file falls back to
                        // its default instead of keeping its value from the older file.
                        ResetToDefaults();
                        // Each of the four sections below is handed to its own parser, which sets
                        // only the keys it recognizes. Any key missing from a section keeps the
                        // default just restored.
                        IniFileReader reader = new IniFileReader(IniFileFullName);
                        string[] sectionLines = reader.GetPrivateProfileSection(Globals.MainSectionName);
                        UpdateMainSectionVals(sectionLines);

                        sectionLines = reader.GetPrivateProfileSection(Globals.MiscSectionName);
                        UpdateMiscSectionVals(sectionLines);

                        sectionLines = reader.GetPrivateProfileSection(Globals.PricingSectionName);
                        UpdatePricingSectionVals(sectionLines);

                        sectionLines = reader.GetPrivateProfileSection(Globals.DataSectionName);
                        UpdateDataSectionVals(sectionLines);

                        // Reads MenuPricing with a fallback of "no", so only a value equal to
                        // "yes", ignoring case under the invariant culture, turns menu pricing on.
                        menuPricing = reader.ReadSetting(PRINTING_SECTION_NAME, MENU_PRICING_NAME, "no").Equals("yes", StringComparison.InvariantCultureIgnoreCase);
                        LastIniReadTime = readStart;
                    }
                } 
                else
                    LastIniReadTime = DateTime.MinValue;          // Forces re-read after file created
            }
            finally
            {
                if (lockWasTaken)
                   System.Threading.Monitor.Exit(_fileLock);
            }
        }

        /// <summary>
        /// These values must match the field initializers above. Otherwise a value would change
        /// merely because a refresh happened.
        /// </summary>
        private static void ResetToDefaults()
        {
            shopName = "";
            autoDash = "";
            defAC = "";
            carfaxLocCode = "";
            defCity = "";
            defState = "";
            defZip = "";
            defTech = "";
            retailRate = "";
            wholesaleRate = "";
            commercialRate = "";
            specialRate = "";
            defLaborTaxable = "NO";
            hazWasteType = 0 ;
            partsTaxable = false;
            partsTaxRate = "";
            laborTaxRate = "";
            toUpper = false;
            vTermID = 0;
            defaultSupplierId = "";
            menuPricing = false;
            woNumberingMethod = "";
            woStartNumber = "";
            multiWOInsp = false;
        }

        private static void UpdatePricingSectionVals(string[] pricingSection)
        {
            // This counts the Pricing keys still to be found. Every line with exactly one name and
            // one value lowers it, and the else branch puts it back for names that are not
            // recognized. The scan therefore stops after nine recognized lines, and a repeated key
            // uses up one of the nine.
            int valuesToFind = 9;
            foreach (string settingLine in pricingSection)
            {
                if (valuesToFind == 0)
                    break;

                // Splitting on '=' while dropping empty pieces means that "PartsTaxRate=" or "=7"
                // gives one piece, and "A=b=c" gives three. Lines like these are skipped, so a
                // value that contains '=' is never stored.
                string[] line = settingLine.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (line == null || line.Length != 2) continue;

                valuesToFind--;
                // Key names are matched exactly after trimming, so "partstaxable" is not
                // recognized. YES/NO values are compared after ToUpper, so their case does not
                // matter.
                if (line[0].Trim() == "PartsTaxable")
                    partsTaxable = (line[1].Trim().ToUpper() == "YES");
                else if (line[0].Trim() == "PartsTaxRate")
                    partsTaxRate = line[1].Trim();
                else if (line[0].Trim() == "LaborTaxRate")
                    laborTaxRate = line[1].Trim();
                else if (line[0].Trim() == "HazWasteType")
                {
                    // TryParse writes straight into the field. A value like "abc" leaves 0, the
                    // same as the default.
                    if (!int.TryParse(line[1].Trim(), out hazWasteType))
                    {
                        hazWasteType = 0;
                    }
                }
                else if (line[0].Trim() == "LaborTaxable")
                    defLaborTaxable = line[1].Trim().ToUpper() == "NO" ? "0" : "-1";
                else if (line[0].Trim() == "HourlyRate")
                    retailRate = line[1].Trim();
                else if (line[0].Trim() == "WholesaleRate")
                    wholesaleRate = line[1].Trim();
                else if (line[0].Trim() == "CommercialRate")
                    commercialRate = line[1].Trim();
                else if (line[0].Trim() == "SpecialRate")
                    specialRate = line[1].Trim();
                else
                    valuesToFind++;
            }
        }

        private static void UpdateMiscSectionVals(string[] miscSection)
        {
            // The Misc section has three recognized keys, with the same counting and early stop as
            // the Pricing parser.
            int valuesToFind = 3;
            foreach (string settingLine in miscSection)
            {
                if (valuesToFind == 0)
                    break;

                string[] line = settingLine.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (line == null || line.Length != 2) continue;

                valuesToFind--;
                if (line[0].Trim() == "NumberingMethod")
                {
                    // Stored upper-cased, so callers compare against the upper-case form only.
                    woNumberingMethod = line[1].Trim().ToUpper();
                }
                else if (line[0].Trim() == "StartNumber")
                    woStartNumber = line[1].Trim();
                else if (line[0].Trim() == "MultiWOInsp")
                    multiWOInsp = line[1].Trim().ToUpper() == "YES";
                else
                    valuesToFind++;
            }

        }

        private static void UpdateMainSectionVals(string[] mainSection)
        {
            // Eight Main-section keys are recognized. Once all eight have matched, any remaining
            // lines are not examined.
            int valuesToFind = 8; // If this number is changed, remember to update other if statement
            foreach (string settingLine in mainSection)
            {
                if (valuesToFind == 0)
                    break;

                string[] line = settingLine.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (line == null || line.Length != 2) continue;
                valuesToFind--;

                // Besides filling the shop identity fields, this chain sends PhoneNumber into
                // carfaxLocCode as digits only. No field stores the phone number in its original
                // form.
                if (line[0].Trim() == "CompanyName")
                    shopName = line[1].Trim();
                else if (line[0].Trim() == "AutoDash")
                    autoDash = line[1].Trim();
                else if (line[0].Trim() == "DefAC")
                    defAC = line[1].Trim();
                else if (line[0].Trim() == "PhoneNumber")
                    carfaxLocCode = new String(line[1].Trim().Where(c => Char.IsDigit(c)).ToArray());
                else if (line[0].Trim() == "City")
                    defCity = line[1].Trim();
                else if (line[0].Trim() == "State")
                    defState = line[1].Trim();
                else if (line[0].Trim() == "Zip")
                    defZip = line[1].Trim();
                else if (line[0].Trim() == "DefTech")
                    defTech = line[1].Trim();
                else
                    valuesToFind++;
            }
        }

        /// <summary>
        /// The Data section supplies the terminal id, the default supplier and the upper-case flag.
        /// It uses the same counting and line-splitting rules as the other section parsers.
        /// </summary>
        private static void UpdateDataSectionVals(string[] dataSection)
        {
            int valuesToFind = 3;
            foreach (string settingLine in dataSection)
            {
                if( valuesToFind == 0 )
                    break;

                string[] line = settingLine.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (line == null || line.Length != 2) continue;

                valuesToFind--;
                if (line[0].Trim() == "VTermID")
                {
                    // A non-numeric VTermID leaves the field at 0, which is also its default after
                    // ResetToDefaults.
                    if (!int.TryParse(line[1].Trim(), out vTermID))
                    {
                        vTermID = 0;
                    }
                }
                else if (line[0].Trim() == "DefaultSupplier")
                    defaultSupplierId = line[1].Trim();
                else if (line[0].Trim() == "UpperCase")
                    toUpper = line[1].Trim().ToUpper() == "YES";
                else
                    valuesToFind++;
            }

        }

    }

}
