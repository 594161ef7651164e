/*
 * A team with its members; RemoveMember returns a new team and leaves this one unchanged.
 */
namespace Oblatix.ManicTime.Shared.Teams;

public class Team
{
    public int Id { get; set; }

    public string Name { get; set; }

    public TeamMember[] Members { get; set; } = [];

    public Team RemoveMember(int userId) => new() { Id = Id, Name = Name, Members = Members.Where(a => a.UserId != userId).ToArray() };
}
