/*
 * Works out the current license status from the global client settings. It parses the stored
 * license string into a key, returns the shared free status for a free key, and otherwise asks the
 * settings repository for details matching the key's payload and checksum. A null result means no
 * license string was stored or no details were found.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings GlobalAppSettings;
    private readonly ClientSettingsRepository SettingsRepository;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, ClientSettingsRepository settingsRepository)
    {
        GlobalAppSettings = globalAppSettings;
        SettingsRepository = settingsRepository;
    }

    public LicenseInfo GetLicenseStatus()
    {
        ClientSettingsDto clientSettings = GlobalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        ClientSettingsLicensingDto licensing = clientSettings?.Licensing;
        ArgumentGuard.NotNull(licensing);
        LicenseKey licenseKey = LicenseKey.Parse(licensing?.License);
        if (licenseKey == null)
        {
            return null;
        }

        if (licenseKey.LicenseType == LicenseType.Free)
        {
            return LicenseInfo.Free;
        }

        // The lookup receives the trimmed payload and checksum produced by LicenseKey's
        // constructor.
        LicenseDetails licenseDetails = SettingsRepository.GetLicenseDetails(licenseKey.Payload, licenseKey.Checksum);
        if (licenseDetails == null)
        {
            return null;
        }

        return new LicenseInfo(licenseKey, licenseDetails);
    }
}
