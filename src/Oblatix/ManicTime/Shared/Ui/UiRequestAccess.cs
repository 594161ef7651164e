/*
 * Access level a UiRequestAttribute sets: anonymous or authenticated.
 */
namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Anonymous,
    Authenticated,
}
