using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Links;

/// <summary>
/// Absolute links on the host that the current request came to.
/// </summary>
public class Uris(IHttpContextAccessor httpContextAccessor) : IUris
{
    public string Token() => $"{httpContextAccessor.HttpContext.Request.Scheme}://{httpContextAccessor.HttpContext.Request.Host}/token";
}
