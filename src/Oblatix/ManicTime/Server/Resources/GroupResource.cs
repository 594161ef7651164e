/*
 * Group display data with a colour, two icon strings and a FolderId; TextData and SkipColor may be
 * null.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class GroupResource
{
    public string DisplayName { get; set; }

    public string? TextData { get; set; }

    public string Color { get; set; }

    public bool? SkipColor { get; set; }

    public string Icon16 { get; set; }

    public string Icon32 { get; set; }

    public string FolderId { get; set; }

    public string DisplayKey { get; set; }
}
