/*
 * Reads the WebCat API key from global app settings and caches it. The key is read again only
 * after a settings change marks the cache stale, and a lock guards the cache and flag.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
	private readonly GlobalAppSettings _appSettings;
	private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
	private readonly IDisposable _appSettingsSubscription;
	private readonly object _syncRoot = new();
	private string _apiKey;
	/// <summary>
	/// Starts true so that the first GetApiKeyAsync call reads the setting.
	/// </summary>
	private bool _refreshApiKey = true;

	public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
	{
		_appSettings = appSettings;
		_logger = logger;
		_appSettingsSubscription = appSettings.Subscribe(OnAppSettingsChanged);
	}

	public Task<string> GetApiKeyAsync()
	{
		lock (_syncRoot)
		{
			if (_refreshApiKey)
			{
				// The previous value is kept so a log line is written only when the key actually
				// changes, not on every refresh.
				var originalApiKey = _apiKey;
				_apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");
				if (_apiKey != originalApiKey)
				{
					// Only an empty string logs as not set; any other new value, null included,
					// logs as set.
					_logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
				}

				_refreshApiKey = false;
			}

			return Task.FromResult(_apiKey);
		}
	}

	public void Dispose()
	{
		// Ends the settings subscription; after this, changes no longer mark the key stale.
		_appSettingsSubscription.Dispose();
	}

	private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot _)
	{
		// Only a flag is set here, and the setting is read on the next GetApiKeyAsync call. The
		// lock keeps the flag from changing during a refresh.
		lock (_syncRoot)
		{
			_refreshApiKey = true;
		}
	}
}
