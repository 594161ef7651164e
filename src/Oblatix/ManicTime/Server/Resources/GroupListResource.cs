/*
 * A color and a list of group ids; GroupIds starts as an empty array.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class GroupListResource
{
    public string Color { get; set; }

    public string[] GroupIds { get; set; } = [];
}
