/*
 * An assignment's identity together with its data kept as a string.
 */
namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public record Assignment(AssignmentId Id, string Data);
