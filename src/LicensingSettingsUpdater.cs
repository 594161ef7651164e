/*
 * Stores a license key in the global client settings. An offline key is first checked through the
 * client settings repository, and it is rejected when no license details come back. The key's
 * string form is then wrapped in a licensing DTO and written into the serialized global settings
 * under the Licensing entry. That change goes through a global-scope updater and is committed at
 * the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicensingSettingsUpdater
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ClientSettingsRepository _clientSettingsRepository;

    public LicensingSettingsUpdater(GlobalAppSettings appSettings, ClientSettingsRepository clientSettingsRepository)
    {
        _appSettings = appSettings;
        _clientSettingsRepository = clientSettingsRepository;
    }

    public async Task UpdateLicensingAsync(LicenseKey key,
        CancellationToken cancellationToken = default)
    {
        
        // Only offline keys are validated here; keys of any other license type are stored without
        // a check.
        if (key.LicenseType == LicenseType.Offline)
        {
            var result = _clientSettingsRepository.GetLicenseDetails(key.Payload, key.Checksum);
            if (result == null)
            {
                throw new InvalidOperationException("Invalid new license credentials added");
            }
        }
        
        var licensingSettings = new ClientSettingsLicensingDto()
        {
            License = key.ToKeyString()
        };

        // The using declaration disposes the updater when the method exits, whether after the
        // commit or after an exception.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        var clientSettings = updater.GetClientSettings();
        // Only the Licensing entry inside Global is replaced. Other global entries are carried
        // over through DynamicSettings, and the record's other properties are kept by the with
        // expression.
        updater.SetClientSettings(clientSettings with
        {
            Global =
                new DynamicSettings(clientSettings.Global)
                    .Update(nameof(ClientSettingsDto.Licensing), licensingSettings)
                    .Serialize()
        });

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
