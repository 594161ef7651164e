/*
 * The known change log schemas. Records compare by value, so a Timeline's Schema, built anew from
 * its name, equals the matching instance here.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema Application = new(new ChangeLogSchemaType("Application"));

    public static readonly ChangeLogSchema Document = new(new ChangeLogSchemaType("Document"));

    public static readonly ChangeLogSchema ComputerUsage = new(new ChangeLogSchemaType("ComputerUsage"));

    public static readonly ChangeLogSchema Tag = new(new ChangeLogSchemaType("Tag"));
}
