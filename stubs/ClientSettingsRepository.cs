/// <summary>
/// Stand-in for the licensing library that validates licence keys, which can't be had: it knows no key,
/// so every lookup and check is refused.
/// </summary>
internal class ClientSettingsRepository
{
    public LicenseDetails GetLicenseDetails(string payload, string checksum) => null;

    public LicenseDetails CheckLicense(string licenseName, string licenseKey) => null;
}
