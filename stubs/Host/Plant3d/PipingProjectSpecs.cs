// Stand-in for the CAD host's API (not the real product): the spec members of the Piping part (spec files in its
// spec sheets folder, one <name>.pspx per spec).
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.P3dProjectParts;

public partial class PipingProject
{
    private string SpecFolder => ((Project)this).SpecSheetsDirectory ?? "";

    /// <summary>The names of the spec files in the spec sheets folder.</summary>
    public List<string> GetSpecNames() =>
        Directory.Exists(SpecFolder) ? Directory.GetFiles(SpecFolder, "*.pspx").Select(Path.GetFileNameWithoutExtension).ToList() : new();

    /// <summary>The file of a spec (it need not exist).</summary>
    public string GetSpecFileName(string spec) => Path.Combine(SpecFolder, spec + ".pspx");

    /// <summary>A PipeSpecItem row (Name, FileName) for each spec file that has none yet.</summary>
    public void CreateSpecItemsFromSpecFolder()
    {
        var dlm = DataLinksManager;
        var known = P3d.Rows(dlm, "PipeSpecItem").Select(r => dlm.Value(r.Id, "Name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in GetSpecNames().Where(n => !known.Contains(n)))
            P3d.Set(dlm, dlm.AddRow("PipeSpecItem"), [new("Name", name), new("FileName", Path.GetFileName(GetSpecFileName(name)))]);
    }
}
