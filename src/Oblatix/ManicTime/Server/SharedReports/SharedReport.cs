namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A shared report row. Its properties map to snake_case columns.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }

    public string Hash { get; set; }

    public string Name { get; set; }

    public string[] TagCombinations { get; set; }

    public int BillableFilterType { get; set; }
}
