/*
 * Server section of the deployment file; both values may be null.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}
