using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// Client settings as stored: the global part is one JSON text that clients read as it is.
/// </summary>
public record ClientSettingsJson(string Global)
{
    public ClientSettingsDto DeserializeGlobal() => Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsDto>(Global);
}
