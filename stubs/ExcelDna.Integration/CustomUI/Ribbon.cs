// Stand-in for the Excel-DNA ribbon types, written for this project: only the members the add-in uses.
namespace ExcelDna.Integration.CustomUI;

public abstract class ExcelRibbon
{
    public abstract string GetCustomUI(string RibbonID);
}

public interface IRibbonControl
{
    string Id { get; }
}

public interface IRibbonUI
{
    void Invalidate();
}
