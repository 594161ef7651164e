namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// An entity's field values by name.
/// </summary>
public class EntityValues(IReadOnlyDictionary<string, object> values)
{
    public IReadOnlyDictionary<string, object> Values { get; } = values;

    /// <summary>
    /// Leaves out null values; a later value of the same name replaces an earlier one.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var dictionary = new Dictionary<string, object>();
        foreach (var (name, value) in values.Where(a => a.Value != null))
        {
            dictionary[name] = value!;
        }

        return new EntityValues(dictionary);
    }
}
