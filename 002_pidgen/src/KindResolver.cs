using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnIDObjects;

namespace pidgen;

/// <summary>
/// Maps an asset's class to a kind by walking the class inheritance in the project's PnP tables.
/// Results are cached per class name.
/// </summary>
internal sealed class KindResolver(DataLinksManager dlm)
{
    /// <summary>
    /// The PnP tables are looked up once per resolver; Read builds a new resolver, and so a fresh
    /// cache, on every call.
    /// </summary>
    private readonly PnPTables _tables = dlm.GetPnPDatabase().Tables;
    private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);

    public string Kind(string cls, AssetType type)
    {
        // Nozzle and off-page follow the asset type alone, whatever the class says.
        if (type == AssetType.Nozzle) return "nozzle";
        if (type == AssetType.OffPage) return "offpage";

        // A null class shares the cache entry of the empty string.
        if (_cache.TryGetValue(cls ?? "", out string kind)) return kind;

        // Order decides the result: a class that is kind of both Equipment and Instrumentation is
        // reported as equipment.
        kind = IsKindOf(cls, "Equipment") ? "equipment"
             : IsKindOf(cls, "Instrumentation") ? "instrument"
             : IsKindOf(cls, "Nozzle") ? "nozzle"
             : IsKindOf(cls, "Valves") || IsKindOf(cls, "HandValves") ? "valve"
             : type == AssetType.Inline ? "inline"
             : "other";
        _cache[cls ?? ""] = kind;
        return kind;
    }

    private bool IsKindOf(string cls, string baseName)
    {
        // An unknown class or a failing lookup counts as "not a kind of", so it falls through to
        // inline or other.
        try { return _tables[cls]?.IsKindOf(baseName) == true; }
        catch { return false; }
    }
}
