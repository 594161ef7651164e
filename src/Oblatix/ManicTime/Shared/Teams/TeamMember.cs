namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team membership: direct when EnvironmentId is null.
/// </summary>
public class TeamMember
{
    public int TeamId { get; set; }

    public int UserId { get; set; }

    public string EnvironmentId { get; set; }

    public string[] Operations { get; set; } = [];
}
