/*
 * Holds a private copy of one scope's JSON; reads and changes touch only that copy until
 * CommitAsync hands it to the owning settings object.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A copy of one scope's values: read as a snapshot, or changed and committed as an updater.
/// </summary>
internal sealed class GlobalAppSettingsView(GlobalAppSettings owner, SettingsScope[] scopes, JObject values, Action release = null)
	: IGlobalAppSettingsUpdater
{
	public T Get<T>(string path)
	{
		var token = values.SelectToken(path);
		return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>(GlobalAppSettings.Serializer);
	}

	public void Set(string path, object value)
	{
		var names = path.Split('.');
		var parent = values;
		foreach (var name in names[..^1])
		{
			// A missing or non-object step is replaced by a new object, so "mail.smtpPort" on
			// empty values makes mail an object that holds smtpPort.
			parent = parent[name] as JObject ?? (JObject)(parent[name] = new JObject());
		}

		parent[names[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value, GlobalAppSettings.Serializer);
	}

	/// <summary>
	/// Removes only a root-level key; dots are not split.
	/// </summary>
	public void Delete(string key) => values.Remove(key);

	public string[] GetAllRootKeys() => values.Properties().Select(a => a.Name).ToArray();

	public Task CommitAsync(CancellationToken cancellationToken = default)
	{
		owner.Commit(scopes, values);
		return Task.CompletedTask;
	}

	public void Dispose()
	{
		// Releases the owner's write lock once, and later calls do nothing; snapshot views have no
		// lock to release.
		release?.Invoke();
		release = null;
	}
}
