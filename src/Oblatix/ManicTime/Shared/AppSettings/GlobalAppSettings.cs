using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// All settings in one JSON file: the global scope at its root, named scopes under "scopes". Snapshots are
/// copies; an updater holds the only write lock until it is disposed, and CommitAsync writes the file.
/// </summary>
public class GlobalAppSettings
{
	internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
	{
		ContractResolver = new CamelCasePropertyNamesContractResolver(),
	});

	private readonly string _path;
	private readonly SemaphoreSlim _updateLock = new(1, 1);
	private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = [];
	private JObject _root;

	public GlobalAppSettings(string path)
	{
		_path = Path.GetFullPath(path);
		_root = Load();
	}

	public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshotForGlobalScope(null, false);

	/// <summary>
	/// The values of the first scope given, or of the global scope; refresh rereads the file first.
	/// </summary>
	public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope[] scopes, bool refresh)
	{
		if (refresh)
		{
			_root = Load();
		}

		return new GlobalAppSettingsView(this, scopes, Read(scopes));
	}

	public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
		GetUpdaterAsync(null, cancellationToken);

	public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes = null, CancellationToken cancellationToken = default)
	{
		await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		return new GlobalAppSettingsView(this, scopes, Read(scopes), () => _updateLock.Release());
	}

	public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
	{
		lock (_subscribers)
		{
			_subscribers.Add(onChanged);
		}

		return new Unsubscriber(() =>
		{
			lock (_subscribers)
			{
				_subscribers.Remove(onChanged);
			}
		});
	}

	internal void Commit(SettingsScope[] scopes, JObject values)
	{
		lock (_subscribers)
		{
			var root = (JObject)_root.DeepClone();
			if (scopes is { Length: > 0 })
			{
				var scopesObject = root["scopes"] as JObject ?? (JObject)(root["scopes"] = new JObject());
				scopesObject[scopes[0].ToString()] = values.DeepClone();
			}
			else
			{
				root = (JObject)values.DeepClone();
				root["scopes"] = _root["scopes"]?.DeepClone() ?? new JObject();
			}

			File.WriteAllText(_path, root.ToString());
			_root = root;
		}

		Action<IGlobalAppSettingsSnapshot>[] subscribers;
		lock (_subscribers)
		{
			subscribers = [.. _subscribers];
		}

		foreach (var subscriber in subscribers)
		{
			subscriber(GetSnapshot());
		}
	}

	/// <summary>
	/// Dates stay the text they are in the file.
	/// </summary>
	private JObject Load() =>
		JsonConvert.DeserializeObject<JObject>(File.ReadAllText(_path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

	private JObject Read(SettingsScope[] scopes)
	{
		var root = _root;
		return scopes is { Length: > 0 }
			? root["scopes"]?[scopes[0].ToString()]?.DeepClone() as JObject ?? new JObject()
			: (JObject)root.DeepClone();
	}

	private sealed class Unsubscriber(Action unsubscribe) : IDisposable
	{
		public void Dispose() => unsubscribe();
	}
}
