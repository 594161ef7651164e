/*
 * Result of a license check. ErrorMessage carries a fixed code, "Invalid", "Expired" or
 * "SHA1NotSupported", or is null on success. Only a successful check fills the expiry date and
 * quantity.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        public string ErrorMessage { get; }

        public DateTime? FreeUpgradeExpirationDate { get; }

        public int? Quantity { get; }

        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// Every field is null. LicenseController.Check returns it when the caller lacks settings
        /// rights, so it reads like a success with no data.
        /// </summary>
        public static LicenseCheckResult Null = new(null, null, null);

        public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);

        public static LicenseCheckResult Expired = new("Expired", null, null);

        public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
    }
}
