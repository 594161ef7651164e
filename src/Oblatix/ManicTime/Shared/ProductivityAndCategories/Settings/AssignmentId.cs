namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Identifies an assignment by its key and the users it is made for.
/// </summary>
public record AssignmentId(string Key, int[] UserIds)
{
    public bool ContainsUser(int userId) => UserIds.Contains(userId);
}
