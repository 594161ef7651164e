/*
 * Supplies the WebCat API key from the license status. It returns null when there is no license or
 * the license has expired, a Base64 MD5 hash of the license email for non-trial licenses, and the
 * signed version token for trial licenses.
 */
using System.Security.Cryptography;
using System.Text;

using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

using Microsoft.Extensions.DependencyInjection;

internal class Md5WebCatApiKeyProvider(IServiceProvider serviceProvider) : IWebCatApiKeyProvider
{
	private readonly LicenseStatusProvider _licenseStatusProvider = serviceProvider.GetRequiredService<LicenseStatusProvider>();
	private readonly DocumentVersionTokenProvider _documentVersionTokenProvider = serviceProvider.GetRequiredService<DocumentVersionTokenProvider>();

	private readonly HashAlgorithm _md5 = MD5.Create();

	public async Task<string> GetApiKeyAsync()
	{
		var licenseInfo = _licenseStatusProvider.GetLicenseStatus();

		if (licenseInfo == null || licenseInfo.Status.IsExpired)
		{
			return null;
		}

		// The email hash is deterministic, so one email always yields the same key. A trial key is
		// null when no document metadata exists.
		return licenseInfo.License.Type != LicenseType.Trial
			? Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(licenseInfo.License.Email)))
			: await _documentVersionTokenProvider.ComputeVersionTokenAsync();
	}
}
