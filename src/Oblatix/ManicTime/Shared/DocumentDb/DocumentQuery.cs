/*
 * A query over documents; All is one shared instance without settings.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentQuery
{
    public static readonly DocumentQuery All = new();
}
