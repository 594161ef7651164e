/*
 * Produces a token for the calendar day of the earliest UpdatedUtcTime in the "Document" metadata.
 * The day is signed with HMAC-SHA256, and the result is cached for the life of the instance.
 */
using System.Security.Cryptography;
using System.Text;

using Oblatix.ManicTime.Shared.DocumentDb;

internal class DocumentVersionTokenProvider(DocumentDatabase documentDatabase)
{
	private readonly DocumentDatabase _documentDatabase = documentDatabase;
	private string _token;
	private bool _computed;
	private readonly string _key = "VlXvTv6ftgIPRtcsglNDxVnKEEUBRtk9";

	public async Task<string> ComputeVersionTokenAsync()
	{
		// The flag is set even when the token is null, so documents added later never change what
		// this instance returns.
		if (_computed)
		{
			return _token;
		}

		var metadata = await _documentDatabase.GetMetadataAsync("Document", DocumentQuery.All).ToArrayAsync().ConfigureAwait(false);
		// Takes the oldest update time. When no metadata supplies one, the value is null and so is
		// the token.
		var updatedUtcTime = metadata.MinBy(a => a.UpdatedUtcTime)?.UpdatedUtcTime;

		if (updatedUtcTime == null)
		{
			_token = null;
		}
		else
		{
			var dateOnly = DateOnly.FromDateTime(updatedUtcTime.Value);
			// Only the day counts: any time on the same UTC date gives the same four bytes of
			// DayNumber, which is days since 0001-01-01.
			var data = BitConverter.GetBytes(dateOnly.DayNumber);
			_token = Sign(data);
		}

		_computed = true;
		return _token;
	}

	private string Sign(byte[] data)
	{
		using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_key));
		var signature = hmac.ComputeHash(data);
		// The result is "base64(day bytes).base64(signature)", so anyone holding the key can read
		// the day back and verify it.
		return Convert.ToBase64String(data) + "." + Convert.ToBase64String(signature);
	}
}
