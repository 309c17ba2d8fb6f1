// Stand-in for the CAD host's API (not the real product): the catalogue records of an equipment's nozzles.
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.PnP3dPartsRepository;

/// <summary>Catalogue records, e.g. one per nozzle of an equipment (PartId = the nozzle's port index).</summary>
public class PartSizePropertiesCollection : List<PartSizeProperties>
{
}
