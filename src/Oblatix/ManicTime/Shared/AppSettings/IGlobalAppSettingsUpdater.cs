/*
 * Settings values that can be changed, written by CommitAsync, with the write lock released on
 * dispose.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
	void Set(string path, object value);

	void Delete(string key);

	string[] GetAllRootKeys();

	Task CommitAsync(CancellationToken cancellationToken = default);
}
