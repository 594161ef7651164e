/*
 * Folder display data: name, color and display key, all strings.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class FolderResource
{
    public string DisplayName { get; set; }

    public string Color { get; set; }

    public string DisplayKey { get; set; }
}
