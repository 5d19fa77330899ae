/*
 * Checks that IniFileReader returns the caller's default when a key is not in the asked section or
 * the file is absent, and an empty section for a missing file.
 */
using System.IO;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    public class IniFileReaderTests
    {
        [Fact]
        public void MissingKeyOrFileGivesTheDefault()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[Printing]\nMenuPricing=yes\n[Other]\nDatabaseVersion=2007\n");
            // DatabaseVersion exists only under [Other], so the lookup in [Printing] falls back to
            // "97".
            Assert.Equal("97", new IniFileReader(path).ReadSetting("Printing", "DatabaseVersion", "97"));

            IniFileReader missing = new IniFileReader(Path.Combine(Path.GetTempPath(), "no-such-file.ini"));
            Assert.Empty(missing.GetPrivateProfileSection("Ixdera AutoShop"));
            Assert.Equal("97", missing.ReadSetting("Ixdera Software", "DatabaseVersion", "97"));
        }
    }
}
