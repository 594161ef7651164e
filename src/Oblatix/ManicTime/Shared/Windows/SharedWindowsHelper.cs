using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the machine is in; the machine's own name when it is in none.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
