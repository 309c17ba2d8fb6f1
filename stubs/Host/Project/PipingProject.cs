// Stand-in for the CAD host's API (not the real product): the Piping part of a project (3D models).
// Partial: the spec members (GetSpecNames, GetSpecFileName, CreateSpecItemsFromSpecFolder) belong to the 3D stand-in
// (stubs/Host/Plant3d); this file holds the project-level members.
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.P3dProjectParts;

public partial class PipingProject : Project
{
    internal PipingProject() { }

    /// <summary>The folder of the project's saved equipment templates.</summary>
    public string EquipmentSnapshotDirectory { get; set; } = "";

    /// <summary>The length unit of the project's models, from its units.</summary>
    public string ProjectUnits => ProjectUnitsType == UnitsType.Metric ? "Millimeters" : "Inches";
}
