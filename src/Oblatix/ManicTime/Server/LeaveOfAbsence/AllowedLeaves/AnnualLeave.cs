/*
 * Row of annual_leaves, filled from the columns id and user_id.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeave
{
    public int Id { get; set; }

    public int UserId { get; set; }
}
