// Stand-in for the CAD host's API (not the real product): parameters and properties of equipment types.
using System.Text.Json.Serialization;

namespace Autodesk.ProcessPower.PnP3dParts;

/// <summary>A shape parameter of an equipment type (a length in the type's unit); IsSet once it differs from the package's value.</summary>
public class EquipmentParameter
{
    [JsonInclude] public string Name { get; internal set; } = "";
    [JsonInclude] public string DisplayName { get; internal set; } = "";
    public double Value { get; set; }
    [JsonIgnore] internal double Default { get; set; }
    public bool IsSet => Value != Default;
}

/// <summary>A property an equipment type gives its part (e.g. Type, Manufacturer).</summary>
public class PartProperty
{
    [JsonInclude] public string Name { get; internal set; } = "";
    [JsonInclude] public string DisplayName { get; internal set; } = "";
    public string Value { get; set; } = "";
}
