/*
 * A System.ComponentModel License that holds a key, a quantity and a name, set once in the
 * constructor. Only LicenseKey overrides the base class.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private string key;

    private int quantity;

    private string licenseName;

    public ProductLicense(string licenseKey, int quantity, string licenseName)
    {
        this.key = licenseKey;
        this.quantity = quantity;
        this.licenseName = licenseName;
    }

    public override string LicenseKey
    {
        get { return key; }
    }

    public string LicenseName
    {
        get { return licenseName; }
    }

    public int Quantity
    {
        get { return quantity; }
    }

    /// <summary>
    /// No resources are held, so there is nothing to release.
    /// </summary>
    public override void Dispose()
    {
    }
}
