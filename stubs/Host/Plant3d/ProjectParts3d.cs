// Stand-in for the CAD host's API (not the real product): what a saved equipment template tells of itself.
namespace Autodesk.ProcessPower.PnP3dProjectParts;

public class EquipmentTemplateInfo
{
    internal EquipmentTemplateInfo(string name, string package)
    {
        Name = name;
        Package = package;
    }

    public string Name { get; }
    /// <summary>The package the template was made from.</summary>
    public string Package { get; }
}
