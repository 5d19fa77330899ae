namespace DalroVik
{
    /// <summary>
    /// The service's Logger, under the name the setup tool calls it by.
    /// </summary>
    internal class Logger : AutoShopWebService.Logger
    {
    }

    /// <summary>
    /// The service's IniFileReader, under the name the setup tool calls it by.
    /// </summary>
    internal class IniFileReader : AutoShopWebService.IniFileReader
    {
        public IniFileReader(string path) : base(path)
        {
        }
    }
}
