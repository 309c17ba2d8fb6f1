// Stand-in for the CAD host's API (not the real product): the 3D side of the data links (the Piping part's rows).
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dDataLinkManager;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PnP3dDataLinks;

/// <summary>The 3D view of a part's data links: the same rows as its DataLinksManager.</summary>
public class DataLinksManager3d
{
    private DataLinksManager3d(DataLinksManager dlm) => Dlm = dlm;

    internal DataLinksManager Dlm { get; }

    public static DataLinksManager3d Get3dManager(DataLinksManager dlm) => new(dlm ?? throw new ArgumentNullException(nameof(dlm)));

    /// <summary>The units of nominal sizes: English in an imperial project.</summary>
    public Units NDUnits => Dlm.Part.ProjectUnitsType == UnitsType.Metric ? Units.Metric : Units.English;
}
