namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations the current user may do, from the server roles the user is in.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
        }
    }
}
