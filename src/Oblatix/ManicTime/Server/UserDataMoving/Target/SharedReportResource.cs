/*
 * Flat copy of a shared report's identifier, hash, name, tag combinations and billable filter
 * type, built through Create.
 */
using System.Text.Json.Serialization;
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class SharedReportResource
{
    public int Id { get; set; }

    public string Hash { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string[] TagCombinations { get; set; } = null!;

    public int BillableFilterType { get; set; }

    public static SharedReportResource Create(SharedReport sharedReport)
    {
        // TagCombinations is assigned by reference, so the resource and the source report share
        // the same array, and a change to one shows in the other.
        return new()
        {
            Id = sharedReport.Id,
            Hash = sharedReport.Hash,
            Name = sharedReport.Name,
            TagCombinations = sharedReport.TagCombinations,
            BillableFilterType = sharedReport.BillableFilterType
        };
    }
}
