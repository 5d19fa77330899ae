/*
 * Holds shared helpers: case-insensitive comparison, building seven-character ids, decoding marked
 * strings, checking dates against default values, and trimming over-long strings with logging.
 */
using log4net;
using System;
using System.Data.OleDb;
using System.Text;
namespace AutoShopWebService
{
    public static class Utils
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Utils));
        /// <summary>
        /// One shared generator, used by GetNew7CharId for random seeds.
        /// </summary>
        public static readonly Random ran = new Random();

        /// <summary>
        /// Null and empty count as equal to each other. Example: Comp("abc", "ABC") is true, and
        /// with ignoreCase false it is false.
        /// </summary>
        public static bool Comp(this string a, string b, bool ignoreCase = true)
        {
            if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b);
            if (ignoreCase)
                return string.Equals(a.ToUpper(), b.ToUpper());
            else
                return string.Equals(a, b);
        }
        /// <summary>
        /// Builds a four-character seed plus a three-digit postfix from the callback. Example: seed
        /// Smith with no store id gives Smit and, for postfix 5, Smit005; seed Al is padded to
        /// AlXX. A postfix above 999 cannot fit three digits, so a random number becomes the new
        /// seed and the loop retries.
        /// </summary>
        public static string GetNew7CharId(DBContext dbContext, string seed, Func<string, DBContext, int> GetIdPostFix)
        {
            // Letter ' ' through '}' are the character set: '~' is tilde...not used
            for (int i = 0, length = seed.Length > 4 ? 4 : seed.Length; i < length; i++)
            {
                // Any character outside that range among the first four discards the seed for a
                // random number from 0 to 9998.
                if (seed[i] < 32 || seed[i] > 125)
                {
                    seed = ran.Next(9999).ToString();
                    break;
                }
            }

            bool validSeedFound = false;
            int postfix = 0;
            while (!validSeedFound)
            {
                string storeId = GARSAVOCmdLine.StoreId;
                // A store id replaces the seed's first character.
                if (!string.IsNullOrEmpty(storeId))
                    seed = storeId + seed.Substring(1);

                seed = seed.Replace(" ", ""); //spaces not valid in ID##2


                if (seed.Length < 4) {
                    seed = seed.PadRight(4, 'X');
                } else {
                    seed = seed.Substring(0, 4);
                }

                postfix = GetIdPostFix(seed, dbContext); //uniquified Id postfix...000 being base...999 being last

                if (postfix > 999)
                {
                    seed = ran.Next(9999).ToString();
                }
                else
                {
                    validSeedFound = true;
                }
            }
            return seed + postfix.ToString().PadLeft(3, '0');
        }

        /// <summary>
        /// Returns the input unchanged unless, read as code page 1252 bytes, it has at least eight
        /// bytes, the expected marker at index 2 and a digit 1 to 9 at index 6. That digit sets the
        /// shift; bytes from index 7 alternate between two formulas, and an even shift maps results
        /// down from one end of the range instead of up from the other.
        /// </summary>
        public static string Decode(string encodedString)
        {
            if (string.IsNullOrEmpty(encodedString)) return encodedString;
            byte[] encodedPayload = Encoding.GetEncoding(1252).GetBytes(encodedString);
            if (encodedPayload.Length < 8) return encodedString;
            if (encodedPayload[2] != 238) return encodedString;
            int shiftAmount = encodedPayload[6] - 48;
            if (shiftAmount < 1 || shiftAmount > 9) return encodedString;
            bool ascending = (shiftAmount % 2 == 0);
            bool lowChar = false;
            StringBuilder sb = new StringBuilder();
            int nextChar = 0;
            for (int i = 7; i < encodedPayload.Length; i++)
            {
                if (lowChar)
                {
                    nextChar = 139 - encodedPayload[i] - shiftAmount;
                    lowChar = false;
                }
                else
                {
                    nextChar = encodedPayload[i] - 34 - shiftAmount;
                    lowChar = true;
                }
                if (ascending)
                {
                    sb.Append((char)(122 - nextChar));
                }
                else
                {
                    sb.Append((char)(32 + (nextChar)));
                }

            }
            return sb.ToString();
        }
        /// <summary>
        /// False for null and for either of the two default dates in Globals.
        /// </summary>
        public static bool IsDateSet(this DateTime? date)
        {
            return date.HasValue && date.Value != DateTime.ParseExact(Globals.DefaultDate, Globals.DefaultDateFormat, System.Globalization.CultureInfo.InvariantCulture) && date.Value != DateTime.ParseExact(Globals.OldDefaultDate, Globals.DefaultDateFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims before measuring, so surrounding spaces never count. Example: " abcdef " with
        /// maxLength 4 returns abcd and logs an error.
        /// </summary>
        public static string TruncateString(string input, int maxLength, string className, string fieldName)
        {
            if (string.IsNullOrEmpty(input)) { return ""; }
            input = input.Trim();

            if(input.Length > maxLength) {
                log.Error("Truncating " + fieldName + " [" + input + "] for " + className);
                return input.Substring(0, maxLength); 
            }
            return input;
        }
    }
}
