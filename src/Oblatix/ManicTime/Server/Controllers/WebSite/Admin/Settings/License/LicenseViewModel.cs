/*
 * License state returned to the admin UI. LicenseType is "trial" or "license". For a trial only
 * Quantity is set; for a license every field can be set.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }

        public string LicenseName { get; set; }

        public string LicenseKey { get; set; }

        public DateTime? FreeUpgradeExpirationDate { get; set; }

        public int? Quantity { get; set; }

        public string LicenseKeyHash { get; set; }
    }
}
