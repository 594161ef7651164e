/*
 * Holds one optional screenshot location string returned as a response.
 */
using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
    public string? Location { get; set; }
}
