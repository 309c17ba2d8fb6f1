// Stand-in for the CAD host's API (not the real product): object utilities of the 3D parts.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.AcPp3dObjectsUtils;

public static class Runtime
{
    /// <summary>True for the joint objects between parts (the catalogue's gaskets).</summary>
    public static bool IsPnP3dConnector(ObjectId id) =>
        !id.IsNull && id.Database.Get(id) is Part p && p.PartType is "Gasket";
}
