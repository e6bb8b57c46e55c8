// Stand-in for Office core (Microsoft.Office.Core, office.dll): the ribbon interfaces the add-in
// implements or receives. The Mso enums are in Enums.cs.
namespace Microsoft.Office.Core
{
    /// <summary>Implemented by the add-in's ribbon; the host asks it for the ribbon XML.</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>Passed by the host to a ribbon callback: the control that was used (the add-in reads none of its members).</summary>
    public interface IRibbonControl
    {
    }

    /// <summary>Passed by the host to the ribbon's onLoad callback (the add-in keeps it but calls none of its members).</summary>
    public interface IRibbonUI
    {
    }
}
