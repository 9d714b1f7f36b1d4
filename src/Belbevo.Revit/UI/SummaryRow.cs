using System.Windows;

namespace Belbevo.Revit.UI
{
    // Row shape for the per-space pass/fail table: the space and its level,
    // one column per check, and the overall verdict.
    public sealed record SummaryRow(
        string Space,
        string Level,
        string Em,
        string Uniformity,
        string Ugr,
        string Surfaces,
        string Desks,
        string Emergency,
        string Dpea,
        string Daylight,
        string Verdict);
}
