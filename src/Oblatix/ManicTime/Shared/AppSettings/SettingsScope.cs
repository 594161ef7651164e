/*
 * A settings scope whose text form keys its entry under "scopes".
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public record SettingsScope(string Type, string Id)
{
	/// <summary>
	/// For example, Type "User" and Id "5" give "User:5".
	/// </summary>
	public override string ToString() => $"{Type}:{Id}";
}
