/*
 * Models a license key as a type plus payload and checksum, and converts it to and from one
 * string. ToKeyString joins the parts with a separator resource string, and Parse splits input on
 * a separator resource string. Parse treats one reserved resource string as the free key.
 */
using System;

internal record LicenseKey(LicenseType LicenseType, string Payload, string Checksum)
{
    public static readonly LicenseKey Empty = new LicenseKey(LicenseType.Free, null, null);

    /// <summary>
    /// Positional values are trimmed when the record is built, and null stays null, so the Empty
    /// and Free keys keep null parts.
    /// </summary>
    public string Payload { get; } = Payload?.Trim();

    public string Checksum { get; } = Checksum?.Trim();

    public static LicenseKey Create(string payload, string checksum)
    {
        return new LicenseKey(LicenseType.Licensed, payload, checksum);
    }

    public string ToKeyString()
    {
        if (LicenseType == LicenseType.Free)
        {
            return StringResources.Get(23828);
        }

        if (LicenseType == LicenseType.Licensed)
        {
            if (!string.IsNullOrEmpty(Payload))
            {
                if (!string.IsNullOrEmpty(Checksum))
                {
                    return Payload + StringResources.Get(23838) + Checksum;
                }
            }
        }

        // Reached for a licensed key whose payload or checksum is null or empty, and for any other
        // license type.
        return string.Empty;
    }

    public static LicenseKey Parse(string licenseKey)
    {
        // Null, empty or whitespace-only input yields null rather than a key, which callers read
        // as no license stored.
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            if (!(licenseKey == StringResources.Get(23836)))
            {
                string[] strArray = licenseKey.Split(StringResources.Get(23814), StringSplitOptions.None);
                // Text before the first separator becomes the payload and the next segment becomes
                // the checksum, and any further segments are dropped.
                return new LicenseKey(LicenseType.Licensed, strArray[0], strArray[1]);
            }

            return new LicenseKey(LicenseType.Free, null, null);
        }

        return null;
    }
}
