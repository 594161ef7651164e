/*
 * Schema of a change log; equal type names give equal schemas.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchema(ChangeLogSchemaType Type);
