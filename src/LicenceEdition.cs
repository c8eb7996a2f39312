namespace InternetCafeIdle
{
    /// <summary>
    /// The edition ladder. Editions are 1-based, so 0 means not owned.
    /// </summary>
    public enum LicenceEdition
    {
        Shareware = 1,
        Retail = 2,
        LanLicence = 3,
        GoldEdition = 4,
    }
}
