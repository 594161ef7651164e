using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The UI request types of the given assemblies by class name.
/// </summary>
public class RequestTypeCache(IEnumerable<Assembly> assemblies)
{
    private readonly Dictionary<string, Type> _types = assemblies
        .SelectMany(a => a.GetTypes())
        .Where(a => a.IsDefined(typeof(UiRequestAttribute), false))
        .ToDictionary(a => a.Name);

    public Type GetType(string requestName) => _types.GetValueOrDefault(requestName);
}
