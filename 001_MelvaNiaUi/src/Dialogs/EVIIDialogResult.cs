using MelvaNia.Core;

namespace MelvaNia.Ui.Dialogs;


/// <summary>
/// Result of the EVII dialog, carrying the test specification and options.
/// </summary>
public sealed class EVIIDialogResult
{
    /// <summary>
    /// Values are stored exactly as given. The constructor does not check them for null.
    /// </summary>
    public TestSpecification Spec { get; }
    public string ChanceNodeName { get; }
    public bool PlaceReportInNewWorkbook { get; }

    public EVIIDialogResult(TestSpecification spec, string chanceNodeName, bool placeReportInNewWorkbook)
    {
        Spec = spec;
        ChanceNodeName = chanceNodeName;
        PlaceReportInNewWorkbook = placeReportInNewWorkbook;
    }
}
