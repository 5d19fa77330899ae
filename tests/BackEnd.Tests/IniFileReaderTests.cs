using System.IO;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    public class IniFileReaderTests
    {
        private static string Write(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SectionLinesAreThatSectionsOnlyWithoutCommentsOrBlanks()
        {
            IniFileReader reader = new IniFileReader(Write("[Ixdera AutoShop]\r\nCompanyName=Joe's Garage\r\n; a comment\r\n\r\nCity = Springfield\r\n[shop pricing]\r\nHourlyRate=95\r\n"));

            Assert.Equal(new[] { "CompanyName=Joe's Garage", "City = Springfield" }, reader.GetPrivateProfileSection("Ixdera AutoShop"));
            Assert.Equal(new[] { "HourlyRate=95" }, reader.GetPrivateProfileSection("Shop Pricing"));
            Assert.Empty(reader.GetPrivateProfileSection("Miscellaneous"));
        }

        [Fact]
        public void ReadSettingFindsKeyInItsSectionOrGivesTheDefault()
        {
            IniFileReader reader = new IniFileReader(Write("[Other]\nDatabaseVersion=97\n[Ixdera Software]\ndatabaseversion = 2007\n"));

            Assert.Equal("2007", reader.ReadSetting("Ixdera Software", "DatabaseVersion", "97"));
            Assert.Equal("no", reader.ReadSetting("Printing", "MenuPricing", "no"));
        }

        [Fact]
        public void MissingFileReadsAsEmpty()
        {
            IniFileReader reader = new IniFileReader(Path.Combine(Path.GetTempPath(), "no-such-file.ini"));

            Assert.Empty(reader.GetPrivateProfileSection("Ixdera AutoShop"));
            Assert.Equal("97", reader.ReadSetting("Ixdera Software", "DatabaseVersion", "97"));
        }
    }
}
