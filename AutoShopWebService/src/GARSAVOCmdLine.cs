/*
 * Provides shop settings as static properties. Each getter first re-reads lastCmd.dat from
 * Globals.DataPath, but only when the file exists and was written after the last read; otherwise
 * it returns the cached values. Every non-empty line is upper-cased, so the switches match in any
 * case, and each line assigns every setting. The last non-empty line therefore decides all values,
 * except that an unparsable /B: value keeps the previous limit. When the file is missing, the
 * values from the last read, or the defaults, stay in place.
 */
using System;
using System.IO;

namespace AutoShopWebService
{
   // settings are re-read whenever the command file changes
	public class GARSAVOCmdLine
	{
      /// <summary>
      /// MinValue makes the first check read the file whenever it exists.
      /// </summary>
      private static DateTime lastCmdReadTime = DateTime.MinValue;

      /// <summary>
      /// These are the defaults; lines without the matching switch restore them.
      /// </summary>
      private static int upperWONumberLimit = 999999999;
		private static bool forceMercedesToUpper = false;
		private static bool allowVinDecode = true;
		private static string storeId = "";
		private static bool allowCityStateLookup = true;

		public static int UpperWOLimit
		{
			get
			{
				UpdateValsFromFile();
				return upperWONumberLimit;
			}
		}
		public static bool MercedesUpper
		{
			get
			{
				UpdateValsFromFile();
				return forceMercedesToUpper;
			}
		}
		public static bool AllowVinDecode
		{
			get
			{
				UpdateValsFromFile();
				return allowVinDecode;
			}
		}
		public static string StoreId
		{
			get
			{
				UpdateValsFromFile();
				return storeId;
			}
		}
		public static bool AllowCityStateLookup
		{
			get
			{
				UpdateValsFromFile();
				return allowCityStateLookup;
			}
		}

		private static void UpdateValsFromFile()
		{
			string cmdFile = Path.Combine(Globals.DataPath, "lastCmd.dat");

			// A file that has not changed since the last read is skipped, so repeated property
			// reads cost only a file-system check.
			if (File.Exists(cmdFile) && lastCmdReadTime < File.GetLastWriteTime(cmdFile))
			{
				DateTime readStart = DateTime.Now;
				using (StreamReader sr = new StreamReader(cmdFile))
				{
					while (!sr.EndOfStream)
					{
						string cmdLine = sr.ReadLine().ToUpper();
						if (cmdLine.Length > 0)
						{
							int wonIdx = cmdLine.IndexOf("/B:");
							if (wonIdx >= 0)
							{
								// set the upperWONumber limit to the passed value (at most 9 digits)
								string upperWOString = cmdLine.Substring(wonIdx + 3, Math.Min(9, cmdLine.Length - wonIdx - 3));
								int upperWO;
								// For example, a line "/B:500" gives the limit 500. If the up to
								// nine characters after "/B:" do not parse as an int, for instance
								// because other text follows within them, the earlier limit stays.
								if (Int32.TryParse(upperWOString, out upperWO))
								{
									upperWONumberLimit = upperWO;
								}
							}
							else
							{
								// A line without /B: resets the limit to the maximum, so earlier
								// lines cannot carry a limit forward.
								upperWONumberLimit = 999999999;
							}
							if (cmdLine.IndexOf("/MB") > -1)
							{
								forceMercedesToUpper = true;
							}
							else
							{
								forceMercedesToUpper = false;
							}
							// /CX turns VIN decoding off, and its absence turns it back on.
							if (cmdLine.IndexOf("/CX") > -1)
							{
								allowVinDecode = false;
							}
							else
							{
								allowVinDecode = true;
							}
                     int storeIdIdx = cmdLine.IndexOf("/S:");
                     if(storeIdIdx >= 0)
                     {
								// The store id is the single character after "/S:", or "" at the end of the line.
								storeId = cmdLine.Substring(storeIdIdx + 3, Math.Min(1, cmdLine.Length - storeIdIdx - 3));
							}
							else
							{
								storeId = "";
							}
							// /E1 turns city and state lookup off.
							if (cmdLine.IndexOf("/E1") > -1)
							{
								allowCityStateLookup = false;
							}
							else
							{
								allowCityStateLookup = true;
							}
                  }
               }
               // The time is taken before reading, so a write during the read is read next time.
               lastCmdReadTime = readStart;
				}
			}
      }
   }
}
