/*
 * Tag origin; TagImportService writes its name into the mode column of tags.
 */
namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Manual,
    FromAddon,
}
