/*
 * Collects what a caller needs to know about the open Plant 3D project before building model
 * changes: units, spec names, the part types and sizes of a spec, equipment packages and
 * templates, and tag formats. Each is returned as an anonymous object. Get is the entry point: it
 * calls DescribeSpec when a spec is named, which goes through EnsureSpecLoaded and falls back to
 * reading the spec file, and it calls Equipment for the package listing. DescribeEquipment
 * resolves a name through EquipmentTypes.Load, which searches the package folder and then the
 * snapshot folder. Most failing lookups are caught and logged as notes or left null, so one
 * unavailable source leaves the rest intact; an unknown spec or equipment name raises
 * ApiException.
 */
using System.Text.Json;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PartsRepository.Specification;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PnP3dDataLinkManager;
using Autodesk.ProcessPower.PnP3dEquipment;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnP3dPartsRepository;
using Autodesk.ProcessPower.PnP3dTagUtil;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;

namespace pidgen;

// Conventions read from the open project: units, the spec list and what parts a spec provides,
// equipment packages and saved templates, and the tag formats.
internal static class ModelConventions
{
    // Whether the open model uses imperial units.
    public static bool ProjectImperial()
    {
        // Tries Dlm3d's NDUnits first; if that throws, any unit type other than "Metric"
        // (case-insensitive) counts as imperial, including unexpected values.
        try { return Model.Dlm3d().NDUnits == Units.English; }
        catch { var u = Model.Piping().ProjectUnitsType.ToString(); return !string.Equals(u, "Metric", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// The spec argument, when given, must match a project spec case-insensitively or ApiException
    /// lists all names. The search argument narrows both the spec's part types and the equipment
    /// names. Everything else is best-effort.
    /// </summary>
    public static object Get(string? spec, string? search, Log log)
    {
        var piping = Model.Piping();
        var specs = new List<string>();
        // Sorted so the list reads the same on each call; if the call fails, specs stays empty and
        // any requested spec then fails the lookup below.
        try { specs = piping.GetSpecNames().Cast<string>().OrderBy(s => s).ToList(); }
        catch (Exception ex) { log.Note($"spec names: {ex.Message}"); }

        object? specInfo = null;
        if (!string.IsNullOrWhiteSpace(spec))
        {
            // From here on the project's own spelling is used, e.g. "cs150" given, "CS150" found.
            var name = specs.FirstOrDefault(s => s.Equals(spec, StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiException($"No spec named '{spec}' in this project. Specs: {string.Join(", ", specs)}.");
            specInfo = DescribeSpec(name, search, log);
        }

        // Equipment is collected whether or not a spec was given.
        var equipment = Equipment(piping, search, log);
        string? units = null, lengthUnit = null;
        // Both unit reads share one try, so if ProjectUnitsType throws, lengthUnit stays null as
        // well.
        try { units = piping.ProjectUnitsType.ToString(); lengthUnit = piping.ProjectUnits; }
        catch { }
        string? equipmentLengthUnits = null;
        // Read from the same source ProjectImperial tries first; a failure leaves it null.
        try { equipmentLengthUnits = Model.Dlm3d().NDUnits.ToString(); } catch { }

        // Tag formats per object class, from the project.
        var tagFormats = new Dictionary<string, string>();
        // Only these seven class names are queried; a class whose format is empty or whose lookup
        // throws is left out of tagFormats rather than listed blank.
        foreach (var t in new[] { "Equipment", "P3dLineGroup", "Pipe", "PipeRunComponent", "Nozzle", "Support", "Valve" })
        {
            try
            {
                var fmt = PnP3dTagFormat.getTagFormatString(t);
                var strategy = PnP3dTagFormat.getTagFormatName(t);
                // The entry joins strategy name and format, e.g. strategy "S" and format "F" give
                // "S: F".
                if (!string.IsNullOrEmpty(fmt)) tagFormats[t] = $"{strategy}: {fmt}";
            }
            catch { }
        }

        // project is null when no project is current.
        return new
        {
            project = PlantApplication.CurrentProject?.Name,
            units = new { project = units, length = lengthUnit, equipmentLength = equipmentLengthUnits,
                note = "Model coordinates are in the drawing's length unit (x east, y north, z up)." },
            specs,
            spec = specInfo,
            equipment,
            tagFormats,
            how = new[]
            {
                "Call again with `spec` to see the part types and sizes a spec provides (needed before adding pipes or valves).",
                "Sizes are written like \"4\\\"\", \"1 1/2\\\"\" or \"100mm\".",
                "Equipment comes from packages (parametric, from Plant 3D's content) or the project's saved templates."
            }
        };
    }

    // Loads a spec of the project, by name (case-insensitive), and returns the project's name for it.
    public static string EnsureSpecLoaded(string name, Log log)
    {
        // Unlike Get, a failure of GetSpecNames is not caught here and reaches the caller.
        var piping = Model.Piping();
        var names = piping.GetSpecNames().Cast<string>().ToList();
        var actual = names.FirstOrDefault(s => s.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiException($"No spec named '{name}' in this project. Specs: {string.Join(", ", names)}.");

        var manager = SpecManager.GetSpecManager();
        // The spec is loaded by its name, and failing that by its file name.
        if (manager.LoadSpec(actual)) return actual;

        // If the file name lookup fails, file stays null, the second load attempt is skipped and
        // the message ends with a plain ".".
        string? file = null;
        try { file = piping.GetSpecFileName(actual); } catch { }
        if (!string.IsNullOrEmpty(file) && manager.LoadSpec(file))
        {
            log?.Info($"spec {actual} loaded by file name {file}", false);
            return actual;
        }
        // Message tail: no file gives "'X'."; an existing file gives "(path)."; a missing one
        // gives "(path, file not found).".
        throw new ApiException($"Plant 3D could not load spec '{actual}'" +
                               (file == null ? "." : $" ({file}{(File.Exists(file) ? "" : ", file not found")})."));
    }

    // Which part types a spec provides and the sizes each can be written as. The spec manager
    // loads the spec; when that fails the spec file itself is read, so the listing still works.
    public static object DescribeSpec(string name, string? search, Log log)
    {
        // The file name is fetched outside the loading try so it is available to the fallback
        // branch and in the result even when the manager fails.
        var piping = Model.Piping();
        string? specFile = null;
        try { specFile = piping.GetSpecFileName(name); } catch { }

        string[]? types = null;
        PipePartSpecification? repo = null;
        bool loaded = false;
        try
        {
            var manager = SpecManager.GetSpecManager();
            // The name is replaced by the project's spelling; if EnsureSpecLoaded throws, for an
            // unknown name or a failed load, control passes to the file fallback.
            name = EnsureSpecLoaded(name, log);
            types = manager.GetAvailablePartTypes(name);
            // A repository failure leaves loaded true and types from the manager, but sizes and
            // display names then stay null because repo is null.
            try { repo = manager.GetRepository(name); } catch (Exception ex) { log.Note($"spec repository: {ex.Message}"); }
            loaded = true;
        }
        catch (Exception ex)
        {
            // loaded stays false on this path, showing the listing came from the file.
            log.Note($"spec manager: {ex.Message} Reading the spec file instead.");
            if (string.IsNullOrEmpty(specFile) || !File.Exists(specFile))
                throw new ApiException($"Spec file for '{name}' not found: {specFile}");
            repo = PipePartSpecification.OpenSpecification(specFile)
                   ?? throw new ApiException($"Could not open spec file {specFile}.");
            // types may be null here; the loop below treats null as no types.
            types = repo.GetAvailablePartTypes()?.Cast<string>().ToArray();
        }

        var parts = new List<object>();
        foreach (var t in (types ?? Array.Empty<string>()).OrderBy(t => t))
        {
            // Substring match on the type name, case-insensitive; e.g. search "valve" keeps
            // GateValve.
            if (!string.IsNullOrWhiteSpace(search) && !t.Contains(search, StringComparison.OrdinalIgnoreCase)) continue;
            List<string>? sizes = null;
            try
            {
                // Sizes are formatted by Nd.Display, nulls dropped and duplicates removed. If
                // anything throws, or repo is null, sizes stays null, so null means unknown while
                // an empty list means none.
                sizes = repo?.GetPartTypeNominalSizes(t)?.Select(Nd.Display).Where(s => s != null).Distinct().ToList()!;
            }
            catch { }
            string? display = null;
            try { display = repo?.GetPartTypeDisplayName(t); } catch { }
            parts.Add(new { type = t, name = display, sizes });
        }

        return new
        {
            spec = name,
            file = specFile,
            loaded,
            partTypes = parts,
            note = "Use `type` names (e.g. Pipe, Elbow, GateValve, Flange, Tee) and one of their sizes in model change sets."
        };
    }

    // Equipment packages (from the equipment helper, or the .peqx files of the package folder) and
    // the saved templates in the project's snapshot folder.
    static object Equipment(PipingProject piping, string? search, Log log)
    {
        var packages = new List<object>();
        string? folder = null, snapshots = null;
        var templates = new List<string>();
        try
        {
            // All helper use sits inside this scope so the helper is disposed on exit, also on
            // exceptions; if creating it fails, the failure is logged and empty lists are
            // returned.
            using var helper = new EquipmentHelperScope();
            folder = helper.Helper.EquipmentPackageFolder;
            try
            {
                // A package with a file name is listed by that file's base name, otherwise as
                // "Type/SubType".
                foreach (var p in helper.Helper.EquipmentPackages ?? new List<EquipmentType>())
                    packages.Add(string.IsNullOrEmpty(p.PackageFileName)
                        ? p.Type + "/" + p.SubType
                        : (object)Path.GetFileNameWithoutExtension(p.PackageFileName));
            }
            catch (Exception ex) { log.Note("equipment packages: " + ex.Message); }
            // The folder scan runs only when the helper listed nothing or threw, so the two
            // sources are never merged.
            if (packages.Count == 0 && Directory.Exists(folder ?? ""))
                packages.AddRange(Directory.GetFiles(folder!, "*.peqx").Select(Path.GetFileNameWithoutExtension));

            try
            {
                snapshots = piping.EquipmentSnapshotDirectory;
                // Directory.Exists("") is false, so a null snapshot directory is skipped without
                // an exception.
                if (Directory.Exists(snapshots ?? ""))
                    foreach (var f in helper.Helper.GetEquipmentTemplates(snapshots))
                        templates.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch (Exception ex) { log.Note("equipment templates: " + ex.Message); }
        }
        catch (Exception ex) { log.Note("equipment helper: " + ex.Message); }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Filtering runs after collection, on each entry's string form, for packages and
            // templates alike.
            packages = packages.Where(p => p.ToString()!.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            templates = templates.Where(p => p.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        return new
        {
            packageFolder = folder,
            packages,
            templateDirectory = snapshots,
            templates
        };
    }

    // Parameters, nozzles, part properties and categories of a package or template.
    public static object DescribeEquipment(string name, Log log)
    {
        // Load throws ApiException for unknown or unloadable names; that is not caught here.
        var (eq, file) = EquipmentTypes.Load(name);
        return new
        {
            name,
            file,
            type = eq.Type,
            subType = eq.SubType,
            partType = eq.PartType,
            partSubType = eq.PartSubType,
            lengthUnit = eq.LengthUnit,
            parameters = SafeList(() => eq.Parameters?.Cast<object>().Select(ParamInfo).ToList()),
            nozzles = SafeList(() => eq.Nozzles?.Cast<NozzleInfo>().Select(n => new
            {
                index = n.PortIndex,
                name = n.PortName,
                tag = n.NozzleTag,
                size = Nd.Display(n.NozzleSize),
                endType = n.NozzleEndType ?? n.EndType,
                locationIndex = n.LocationIndex,
                partSubType = n.PartSubType
            }).Cast<object>().ToList()),
            partProperties = SafeList(() => eq.PartProperties?.Cast<object>().Select(PropInfo).ToList()),
            categories = SafeList(() => eq.Categories?.Cast<CategoryInfo>().Select(c => new
            {
                name = c.Name,
                displayName = c.DisplayName,
                parameters = c.Parameters?.Cast<object>().Select(ParamInfo).ToList()
            }).Cast<object>().ToList())
        };
    }

    // Name/DisplayName/Value/IsSet of a parameter object, read by reflection.
    static object ParamInfo(object p)
    {
        // Properties are read by reflection from an untyped object; an absent property or a
        // throwing getter gives null. value falls back to DoubleValue when Value is null or
        // absent.
        var t = p.GetType();
        object? Get(string n) { try { return t.GetProperty(n)?.GetValue(p); } catch { return null; } }
        return new
        {
            name = Get("Name"),
            displayName = Get("DisplayName"),
            value = Get("Value") ?? Get("DoubleValue"),
            isSet = Get("IsSet")
        };
    }

    /// <summary>
    /// Same reflection reading as ParamInfo, without IsSet or the DoubleValue fallback.
    /// </summary>
    static object PropInfo(object p)
    {
        var t = p.GetType();
        object? Get(string n) { try { return t.GetProperty(n)?.GetValue(p); } catch { return null; } }
        return new { name = Get("Name"), displayName = Get("DisplayName"), value = Get("Value") };
    }

    // A lookup that the package object model may not answer gets an explanation instead of
    // taking the whole listing down with it.
    static List<object> SafeList(Func<List<object>?> f)
    {
        // A null result gives an empty list; an exception gives a one-element list "unavailable: "
        // plus its message, so the caller sees an entry instead of an error.
        try { return f() ?? new List<object>(); }
        catch (Exception ex) { return new List<object> { (object)("unavailable: " + ex.Message) }; }
    }
}

// Owns an equipment helper and disposes it, ignoring failures.
internal sealed class EquipmentHelperScope : IDisposable
{
    /// <summary>
    /// The helper is created with the scope; Dispose swallows exceptions so a dispose failure
    /// cannot replace an exception already leaving a using block.
    /// </summary>
    public EquipmentHelper Helper { get; } = new();
    public void Dispose() { try { Helper.Dispose(); } catch { } }
}

/// <summary>
/// Resolves an equipment name to a loaded EquipmentType and the file it came from.
/// </summary>
internal static class EquipmentTypes
{
    // A package file name, a template name from the project's snapshot folder, or a path.
    public static (EquipmentType Type, string File) Load(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ApiException("An equipment package or template name is required.");
        using var helper = new EquipmentHelperScope();
        string? file = null;
        // An existing path is used as is; its extension then decides between template and package
        // below.
        if (File.Exists(name)) file = name;
        else
        {
            var packageFolder = helper.Helper.EquipmentPackageFolder;
            var snapshots = Model.Piping().EquipmentSnapshotDirectory;
            // Search order is package folder .peqx, then snapshot .peqs, then snapshot .peqx; the
            // first match wins, so a package and a template of the same name resolve to the
            // package.
            var folders = new[]
            {
                (Folder: packageFolder, Ext: ".peqx"),
                (Folder: snapshots, Ext: ".peqs"),
                (Folder: snapshots, Ext: ".peqx")
            };
            foreach (var (folder, ext) in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                // Matches by base name, case-insensitive; e.g. "pump" matches "Pump.peqx".
                var hit = Directory.GetFiles(folder, "*" + ext)
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
                if (hit != null) { file = hit; break; }
            }
        }
        if (file == null)
            throw new ApiException($"No equipment package or template named '{name}'. See get_model_conventions.equipment for the available names.");
        // Only .peqs files load as templates through the helper, whose two out values are
        // discarded; every other file loads as a package. The helper is still live here because
        // the using var lasts until return.
        if (file.EndsWith(".peqs", StringComparison.OrdinalIgnoreCase))
        {
            var eq = helper.Helper.LoadTemplate(file, out _, out _)
                      ?? throw new ApiException($"Plant 3D could not load template {file}.");
            return (eq, file);
        }
        return (EquipmentType.GetFromPackage(file)
                 ?? throw new ApiException($"Plant 3D could not load package {file}."), file);
    }
}
