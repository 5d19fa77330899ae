namespace AutoShopWebService
{
    /// <summary>
    /// Whether the VIN decode (carfax) link is offered: VehicleService.AllowVinDecode sends it as an int.
    /// </summary>
    public enum ShowCarfaxResult
    {
        Allow,
        Ignore,
        NeedsReminder
    }
}
