namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// One change of a timeline's change log, to the entity it names.
/// </summary>
public record Change(int EntityId, EntityValues Values);
