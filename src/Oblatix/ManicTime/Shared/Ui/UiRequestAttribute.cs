namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Marks a UI request type, which is posted by its class name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
