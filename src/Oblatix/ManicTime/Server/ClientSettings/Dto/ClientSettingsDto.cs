/*
 * Deserialized global client settings; only the licensing section is mapped.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto Licensing { get; set; }
}
