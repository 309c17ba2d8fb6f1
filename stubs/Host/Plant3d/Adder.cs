// Stand-in for the CAD host's API (not the real product): puts parts into model space with their data rows (class
// properties, line group, nozzle sub-rows).
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dPartsRepository;

namespace Autodesk.ProcessPower.PnP3dObjects;

public class PipingObjectAdder(DataLinksManager3d dlm3d, Database db) : IDisposable
{
    /// <summary>The line group row the added parts join (0: none).</summary>
    public int LineGroupId { get; set; }

    public void Add(PartSizeProperties part, Pipe pipe) => AddPart(part, pipe, "Pipe");

    public void Add(PartSizeProperties part, PipeInlineAsset asset) => AddPart(part, asset, part.Type);

    /// <summary>Adds the equipment with a row of its class and one Nozzle sub-row per nozzle (sub index = port index); returns its row.</summary>
    public int Add(PartSizeProperties sizeProps, Equipment equipment, PartSizePropertiesCollection nozzles)
    {
        int row = AddPart(sizeProps, equipment, equipment.EquipmentClass);
        var dlm = dlm3d.Dlm;
        foreach (var n in nozzles ?? new())
        {
            int nr = dlm.AddObjectRow(equipment.ObjectId, "Nozzle", int.Parse(n.PartId));
            P3d.Set(dlm, nr, n.Props.Append(new("Size", n.NominalDiameter?.ToString())));
        }
        return row;
    }

    internal int AddPart(PartSizeProperties part, Part p, string className)
    {
        var dlm = dlm3d.Dlm;
        p.PartSpec = part.Spec;
        p.PartId = part.PartId;
        p.PartType = part.Type;
        if (p is Pipe && p.Defs.Count == 0)
            p.Defs = part.Ports.Select(x => new PortDef { Name = x.Name, EndType = x.EndCondition, Size = x.NominalDiameter.Value, Units = x.NominalDiameter.Units }).ToList();
        var id = db.AddToModelSpace(p);
        var tables = dlm.GetPnPDatabase().Tables;
        int row = dlm.AddObjectRow(id, tables.Contains(className) ? className : p is Equipment ? "Equipment" : "PipeRunComponent");
        var values = part.Props.ToList();
        if (part.NominalDiameter != null) values.Add(new("Size", part.NominalDiameter.ToString()));
        if (!string.IsNullOrEmpty(part.Spec)) values.Add(new("Spec", part.Spec));
        if (part.PropValue("PartSizeLongDesc") is string { Length: > 0 } desc) values.Add(new("PartFamilyLongDesc", desc));
        if (LineGroupId > 0) values.Add(new("LineNumberTag", P3d.Tag(dlm, LineGroupId)));
        P3d.Set(dlm, row, values);
        if (LineGroupId > 0) dlm.SetValue(row, "PnPGroupRow", LineGroupId.ToString());
        return row;
    }

    public void Dispose() { }
}
