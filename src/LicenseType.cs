/// <summary>
/// Kinds of licence; Free is the zero value and so the default.
/// </summary>
internal enum LicenseType
{
    Free,
    Licensed,
    Offline,
    Trial,
}
