/*
 * A document's id with the UTC time it was last updated.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string Id, DateTime UpdatedUtcTime);
