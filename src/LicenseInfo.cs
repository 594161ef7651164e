using System;

/// <summary>
/// A stored licence key with the details found for it; a free key has no details.
/// </summary>
internal record LicenseInfo(LicenseKey LicenseAuthorization, LicenseDetails LicenseSettings)
{
    public static readonly LicenseInfo Free = new(LicenseKey.Empty, null);

    public LicenseStatus Status => new(LicenseSettings?.ExpiresOn < DateOnly.FromDateTime(DateTime.UtcNow));

    public LicenseOwner License => new(LicenseAuthorization.LicenseType, LicenseAuthorization.Payload);

    public LicenseFeatures Features => new(LicenseSettings?.UserLimit);

    internal record LicenseStatus(bool IsExpired);

    internal record LicenseOwner(LicenseType Type, string Email);

    internal record LicenseFeatures(int? ActiveUsersLimit);
}
