/*
 * Runs one-off diagnostic probes against the current Plant project and returns what they find as
 * lists, dictionaries or anonymous objects for the caller to serialize. Run picks a probe by name
 * and passes it string arguments read from the JSON object, with defaults for the type name,
 * project part and mode. Several probes record each call's result or exception as its own entry
 * instead of stopping, so a failing API call shows up next to the ones that worked. Not all probes
 * only read: Template can save the project, Opc can connect or disconnect off-page connections,
 * and XdbRow writes mapped column values and accepts changes on the row it finds.
 */
using System.Collections.Specialized;
using System.Text.Json.Nodes;
using Autodesk.ProcessPower.Interop;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnIDObjects;

namespace pidgen;

/// <summary>One-off dumps, for working out what to change.</summary>
internal static class Probe
{
    public static object Run(string what, JsonObject args, Autodesk.AutoCAD.ApplicationServices.Document doc, Log log)
    {
        // Gives null when the key is absent; GetValue throws if the node holds something other
        // than a string.
        string S(string k) => args[k]?.GetValue<string>();
        switch (what)
        {
            case "members":
                return Members(S("type") ?? "ElbowWrapper");

            case "elbows":
                return Elbows(S("spec"), S("size"));

            case "specparts":
                return SpecParts(S("spec"), S("type"), S("size"));

            case "package":
                return ModelConventions.DescribeEquipment(S("name"), log);

            case "xdbrow":
                return XdbRow(S("drawing"), S("tag"));

            case "interop":
                return Interop(S("drawing"), S("pidClass"), S("size"), S("tag"));

            case "template":
                return Template(S("part") ?? "PnId", S("path"), S("relative"));

            case "writable":
                return Writable(S("path"));

            case "opc":
                // A missing row or other becomes 0. With other at 0, Opc compares the row with
                // itself and skips every write branch. The default mode, probe, matches none of
                // the write branches either.
                return Opc(args["row"]?.GetValue<int>() ?? 0, args["other"]?.GetValue<int>() ?? 0, S("mode") ?? "probe");

            default:
                throw new ApiException("Unknown probe: " + what);
        }
    }

    /// <summary>
    /// Off-page connections against the API's manager: whether it counts a connection,
    /// and whether it can write or remove one.
    /// </summary>
    private static object Opc(int row, int other, string mode)
    {
        var r = new List<string>();
        var dlm = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject.ProjectParts["PnId"].DataLinksManager;
        var opc = new OffpageConnectionManager(dlm);

        // Records each call's result, or the exception type and message, so one failing call does
        // not stop the later ones.
        void Step(string name, Func<object> f)
        {
            try { r.Add($"{name} -> {f()}"); }
            catch (Exception e) { r.Add($"{name} !! {e.GetType().Name}: {e.Message}"); }
        }

        // This lookup runs outside Step, so any exception here ends the whole probe instead of
        // being recorded.
        var pa = dlm.FindAcPpObjectIds(row).First.Value;
        // Without another row, pb is the same object as pa, so the header line reports the row
        // twice.
        var pb = other > 0 ? dlm.FindAcPpObjectIds(other).First.Value : pa;
        r.Add($"row {row}: dwg {pa.DwgId} handle {pa.dbHandle:X}; other {other}: dwg {pb.DwgId} handle {pb.dbHandle:X}");
        Step("IsConnected(int)", () => opc.IsConnected(row));
        Step("IsConnected(pp)", () => opc.IsConnected(pa));
        // oa and ob start as the null ObjectId and are set as side effects inside Step lambdas. If
        // MakeAcDbObjectId throws, oa stays null and the later ObjectId calls run with that null
        // value.
        var oa = default(Autodesk.AutoCAD.DatabaseServices.ObjectId);
        var ob = default(Autodesk.AutoCAD.DatabaseServices.ObjectId);
        Step("MakeAcDbObjectId(pa)", () => (oa = dlm.MakeAcDbObjectId(pa)).ToString());
        Step("IsConnected(oid)", () => opc.IsConnected(oa));

        if (other > 0)
        {
            Autodesk.AutoCAD.DatabaseServices.Database pbDb = null;
            // The other row may sit in another drawing, so its Database is looked up and its
            // ObjectId built against it. The single-argument overload is the fallback when the
            // lookup gives null or throws.
            Step("GetDrawing(other dwg)", () => (pbDb = dlm.GetDrawing(pb.DwgId))?.Filename);
            Step("MakeAcDbObjectId(pb, db)", () => (ob = pbDb != null ? dlm.MakeAcDbObjectId(pb, pbDb) : dlm.MakeAcDbObjectId(pb)).ToString());
            // Any mode other than connect, connect-pp or disconnect stops after building the ids,
            // which keeps the probe read-only.
            if (mode == "connect")
            {
                // Links the two ObjectIds, then checks the result three ways: by ObjectId, by the
                // row id reported as connected, and by PnP id.
                Step("Connect(oid, oid)", () => { opc.Connect(oa, ob); return "ok"; });
                Step("IsConnected(oid) after", () => opc.IsConnected(oa));
                Step("GetConnectedRowId(oid)", () => opc.GetConnectedRowId(oa));
                Step("IsConnected(pp) after", () => opc.IsConnected(pa));
            }
            else if (mode == "connect-pp")
            {
                // Links by PnP ids instead, then checks the result through the ObjectId.
                Step("Connect(pp, pp)", () => { opc.Connect(pa, pb); return "ok"; });
                Step("IsConnected(oid) after", () => opc.IsConnected(oa));
            }
            else if (mode == "disconnect")
            {
                // Disconnect only needs oa, but other must still be above 0 to reach this branch.
                Step("Disconnect(oid)", () => { opc.Disconnect(oa); return "ok"; });
                Step("IsConnected(oid) after", () => opc.IsConnected(oa));
            }
        }

        return r;
    }

    private static object Template(string part, string path, string relative)
    {
        // An unknown part name yields null from ProjectParts, which is turned into an
        // ApiException.
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject.ProjectParts[part]
                      ?? throw new ApiException($"No project part {part}.");
        // Each call to Q reads the settings again, so before and after are separate snapshots.
        // resolved is whatever the resolver builds from the file and the relative path together.
        var Q = () => new
        {
            file = project.DwtTemplateFile,
            relative = project.DwtTemplateRelativePath,
            resolved = Autodesk.ProcessPower.ProjectManagerUI.DocumentServerUtils.ResolveMiscTemplatePath(project.DwtTemplateFile, project.DwtTemplateRelativePath),
        };
        var before = Q();
        // With no path this only reports and never saves. With a path, the template file (and the
        // relative path, when given) is replaced and the project saved. "exists" checks the
        // resolved path after the save, not the path given.
        if (string.IsNullOrEmpty(path)) return new { part, now = before };
        // The file is checked before anything is assigned, so a missing file leaves the project
        // unchanged and unsaved.
        if (!System.IO.File.Exists(path)) throw new ApiException($"Template not found: {path}");
        project.DwtTemplateFile = path;
        // A null relative keeps the existing relative path, while an empty string replaces it.
        if (relative != null) project.DwtTemplateRelativePath = relative;
        project.Save();
        var after = Q();
        return new { part, before, after, exists = System.IO.File.Exists(after.resolved) };
    }

    private static object Writable(string path)
    {
        // Only an ApiException becomes writable false with its message; exceptions of any other
        // type pass through to the caller.
        try { NewDrawingCommand.EnsureWritableFolder(path); return new { path, writable = true }; }
        catch (ApiException e) { return new { path, writable = false, reason = e.Message }; }
    }

    private static object Interop(string drawing, string pidClass, string size, string tag)
    {
        var r = new Dictionary<string, object>();
        void Step(string name, Func<object> f)
        {
            try { r[name] = f(); }
            catch (Exception e) { r[name] = e.GetType().Name + ": " + e.Message; }
        }

        // GetPIDDrawingNames fills both collections in parallel, and they are paired by position.
        // If that call throws they stay empty, and no drawing can then match.
        var guids = new StringCollection();
        var titles = new StringCollection();
        Step("drawings", () =>
        {
            PnP3dInterop.GetPIDDrawingNames(guids, titles);
            return guids.Cast<string>().Zip(titles.Cast<string>(), (g, t) => $"{g} = {t}").ToList();
        });
        // -drawing matches the title or its base name (GetPIDLineGroups takes the GUID).
        string guid = null;
        // Every matching title overwrites guid, so the last match in the list wins. For example,
        // "P1" matches both "P1.dwg" and "P10.dwg" by prefix, and the GUID of whichever comes
        // later is used.
        if (drawing != null)
            for (int i = 0; i < guids.Count; i++)
                if (titles[i].StartsWith(drawing, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(System.IO.Path.GetFileNameWithoutExtension(titles[i]), drawing, StringComparison.OrdinalIgnoreCase))
                    guid = guids[i];
        if (guid != null)
        {
            r["guid"] = guid;
            Step("lineGroups", () => PnP3dInterop.GetPIDLineGroups(guid).Select(DataItem).ToList());
            Step("lineList", () => PnP3dInterop.GetPIDLineList(guid).Select(DataItem).ToList());
            // The line list is fetched again for this step, and only its first six lines are
            // expanded into segment assets.
            Step("segmentAssets", () => PnP3dInterop.GetPIDLineList(guid).Take(6).Select(l => new { l.TagValue, l.RowId, assets = PnP3dInterop.GetPIDLineSegmentAssets(l.RowId, false, false).Select(DataItem).ToList() }).ToList());
        }
        var map = PnP3dInteropMapping.GetInteropMapping();
        Step("mappingFile", () => map.GetMappingFile());
        // Load runs only when the mapping is not loaded yet. The result is true when it was
        // already loaded or when Load returns true.
        Step("mappingLoaded", () => map.IsLoaded() || map.Load());
        if (pidClass != null)
        {
            Step("mapped3dClasses", () => map.GetMapped3dClasses(pidClass).Cast<string>().ToList());
            Step("firstMapped3dClasses", () => map.GetFirstMapped3dClasses(pidClass).Cast<string>().ToList());
            Step("mappedProps", () =>
            {
                var a = new StringCollection(); var b = new StringCollection();
                map.GetMappedProperties(pidClass, a, b);
                return a.Cast<string>().Zip(b.Cast<string>(), (x, y) => x + " -> " + y).ToList();
            });
            // Lists the subtypes of each mapped 3D class for this P&ID class. A repeated class
            // name would make ToDictionary throw, and Step would record that.
            Step("subTypes", () => map.GetMapped3dClasses(pidClass).Cast<string>().ToDictionary(c => c, c => map.GetMapped3dSubTypes(pidClass, c).Cast<string>().ToList()));
        }
        if (size != null)
            Step("size3d", () => PnP3dInterop.Get3dEquivalentSize(size));
        if (tag != null)
            Step("in3d", () => PnP3dInterop.FindTaggedItemIn3d(tag, ""));
        Step("lineGroupFormatsMatch", () =>
        {
            bool match = false;
            // ok is the call's return value and match is its ref output. They are reported
            // together, for example as "True/False".
            bool ok = PnP3dInterop.LineGroupTagFormatsMatch(ref match);
            return ok + "/" + match;
        });
        return r;
    }

    /// <summary>
    /// Also used per item by Interop. PartType and Position are rendered with ToString, so the
    /// caller gets their text rather than structured values.
    /// </summary>
    internal static object DataItem(PnPInteropPIDDataItem d) => new
    {
        d.RowId, d.ClassName, d.DisplayName, d.TagValue, d.EquipTagValue, d.Spec, d.Size,
        type = d.PartType.ToString(), position = d.Position.ToString(),
        param = d.ParamOnLine, start = d.StartParam, end = d.EndParam, related = d.RelatedRowId, d.PortsCount, d.DwgId,
    };

    private static object XdbRow(string drawing, string tag)
    {
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.ProjectPart("PnId");
        var dlm = project.DataLinksManager;
        var db = dlm.GetPnPDatabase();
        var refs = db.XDbReferenceManager;
        var r = new List<string>();

        // Takes the first drawing whose name starts with the argument. No match makes First throw
        // InvalidOperationException, and a null drawing makes StartsWith throw
        // ArgumentNullException.
        var d = project.GetPnPDrawingFiles().First(x => x.Name.StartsWith(drawing, StringComparison.OrdinalIgnoreCase));
        int dwg = dlm.GetDrawingId(d.DrawingGuid);
        // Reads each Instrumentation row's Tag in this drawing and keeps the first exact,
        // case-sensitive match.
        var rows = dlm.SelectAcPpRowIds(dwg, "Instrumentation");
        int row = 0;
        foreach (int id in rows)
        {
            var v = dlm.GetProperties(id, new StringCollection { "Tag" }, true);
            if (v.Count == 1 && v[0] == tag) { row = id; break; }
        }
        r.Add($"drawing {d.Name} dwgId {dwg} rows {rows.Count} row of {tag}: {row}");
        // A row of 0 means no tag matched, and only the summary line is returned.
        if (row == 0) return r;

        var names = new StringCollection { "Tag", "RegistryKey", "RegistryTag", "Location", "LineTag", "Manufacturer" };
        // V reads the six properties again on each call and pairs values with names by position.
        // This lets before, after load, after set and after accept show how each stage changed the
        // row.
        string V() => string.Join(", ", dlm.GetProperties(row, names, true).Cast<string>().Zip(names.Cast<string>(), (v, n) => n + "=" + v));
        r.Add("before: " + V());

        // With the new XDb layout the project reference's collection is used. If that collection
        // is missing, or the layout is old, the manager's own References are used instead.
        var coll = refs.IsNewXDb ? refs.ProjectReference?.References : null;
        coll ??= refs.References;
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbReference m in coll)
        {
            if (m.Referencing?.TableName != "Instrumentation") continue;
            // Key columns are joined with slashes, and a missing key list prints as empty.
            r.Add($"mapping {m.Name}: key {string.Join("/", m.Referencing.ForeignKey?.Cast<object>().Select(o => o.ToString()) ?? Array.Empty<string>())} -> {m.Referenced?.TableName}.{string.Join("/", m.Referenced?.PrimaryKey?.Cast<object>().Select(o => o.ToString()) ?? Array.Empty<string>())}");
            try
            {
                var vr = m.Validate();
                r.Add("validate: " + vr.ToString());
            }
            catch (Exception e) { r.Add("validate !! " + e.Message); }

            try
            {
                // Finds the row by a PnPID filter built from the row id.
                var pr = db.Tables["Instrumentation"].Select("PnPID=" + row).FirstOrDefault();
                r.Add("pnprow: " + (pr == null ? "null" : pr.ClassName));
                if (pr != null)
                    foreach (Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry col in m.ColumnMap)
                    {
                        object got = null; string err = null;
                        try { got = m.GetColumnValue(col, pr); } catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
                        r.Add($"  {col.LocalColumn} <- {col.ExternalColumn}: {err ?? (got == null ? "<null>" : got.ToString())}");
                        // The cap counts every line in r, not only this loop's lines. So once r
                        // passes 14 lines, each later mapping shows at most one column.
                        if (r.Count > 14) break;
                    }
            }
            catch (Exception e) { r.Add("columns !! " + e.GetType().Name + ": " + e.Message); }

            // What LoadReferencedRows leaves behind, then what SetColumnValue and AcceptChanges fill in.
            try { m.LoadReferencedRows(new Autodesk.ProcessPower.DataObjects.PnPRowIdArray(new[] { row })); r.Add("LoadReferencedRows ok"); }
            catch (Exception e) { r.Add("LoadReferencedRows !! " + e.GetType().Name + ": " + e.Message); }
            r.Add("after load: " + V());

            try
            {
                // The row is selected again after loading. Values can only be written back through
                // the mapping when the row is a PnPTableRow.
                var pr = db.Tables["Instrumentation"].Select("PnPID=" + row).FirstOrDefault();
                int n = 0;
                if (pr is Autodesk.ProcessPower.DataObjects.PnPTableRow tr)
                    foreach (Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry col in m.ColumnMap)
                    {
                        object got = null;
                        // Read errors are swallowed silently here, unlike the first column pass,
                        // which reports them.
                        try { got = m.GetColumnValue(col, pr); } catch { }
                        // Null, DBNull and empty-string values are skipped, so n counts only the
                        // values actually written.
                        if (got == null || got is DBNull || (got as string) == "") continue;
                        try { m.SetColumnValue(col, tr, got); n++; }
                        catch (Exception e) { r.Add("  set " + col.LocalColumn + " !! " + e.Message); }
                    }
                else r.Add("row is " + (pr?.GetType().Name ?? "null") + ", not PnPTableRow");
                r.Add($"SetColumnValue: {n} values");
            }
            catch (Exception e) { r.Add("set !! " + e.GetType().Name + ": " + e.Message); }
            r.Add("after set: " + V());

            // Accepts changes for this one row id. The next V shows what the row holds afterwards.
            try { db.AcceptChanges(new Autodesk.ProcessPower.DataObjects.PnPRowIdArray(new[] { row })); r.Add("AcceptChanges ok"); }
            catch (Exception e) { r.Add("AcceptChanges !! " + e.Message); }
            r.Add("after accept: " + V());
        }
        return r;
    }

    private static object Members(string typeName)
    {
        // Searches every loaded assembly for up to three types whose simple or full name equals
        // typeName, ignoring case; assemblies whose types fail to load are skipped. Constructors
        // are the public instance ones. A property is marked rw when it has a public setter.
        // Methods leave out property accessors and other special names and include only those
        // declared on the type itself, whereas properties include inherited ones.
        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
            .Where(t => t.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase) ||
                        (t.FullName?.Equals(typeName, StringComparison.OrdinalIgnoreCase) ?? false))
            .Take(3)
            .Select(t => new
            {
                name = t.FullName,
                assembly = t.Assembly.GetName().Name,
                baseType = t.BaseType?.FullName,
                ctors = t.GetConstructors().Select(c => "(" + string.Join(", ", c.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")").ToList(),
                props = t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
                         .Select(p => $"{(p.GetSetMethod() != null ? "rw" : "r-")} {p.PropertyType.Name} {p.Name}").OrderBy(x => x).ToList(),
                methods = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)
                         .Where(m => !m.IsSpecialName)
                         .Select(m => $"{(m.IsStatic ? "static " : "")}{m.ReturnType.Name} {m.Name}({string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})").OrderBy(x => x).ToList(),
            }).ToList();
    }

    private static object Elbows(string spec, string size)
    {
        // The size is parsed before the spec is ensured loaded. A null result from FindElbows is
        // treated as an empty list.
        var nd = Nd.Parse((string)size, ModelConventions.ProjectImperial());
        spec = ModelConventions.EnsureSpecLoaded(spec, null);
        return (Autodesk.ProcessPower.PnP3dPipeRouting.ElbowPart.FindElbows(nd, spec, true) ?? Array.Empty<Autodesk.ProcessPower.PnP3dPipeRouting.ElbowPart>()).Select(e => new
        {
            angle = e.Angle, radius = e.Radius, center = Model.P(e.Center), od = e.OuterDiameter, e.Asymmetric, e.CanCutback,
            symbol = e.SymbolId.IsNull ? null : e.SymbolId.ToString(), start = Port(e.StartPort), end = Port(e.EndPort),
            part = e.PartSizeProperties == null ? null : new { e.PartSizeProperties.Name, e.PartSizeProperties.Type, e.PartSizeProperties.Spec, e.PartSizeProperties.PartGuid, nd = Nd.Display(e.PartSizeProperties.NominalDiameter), ports = Ports(e.PartSizeProperties) },
        }).ToList();
    }

    /// <summary>
    /// Gives null both for a null port and for one whose IsNull is set.
    /// </summary>
    private static object Port(Autodesk.ProcessPower.PnP3dObjects.Port p) => p == null || p.IsNull ? null
        : (object)new { p.Name, position = Model.P(p.Position), direction = Model.V(p.Direction), p.EndType, nd = Nd.Display(p.NominalDiameter), p.EngagementLength };

    /// <summary>A catalog record's ports with the properties each carries.</summary>
    private static List<object> Ports(PartSizeProperties psp)
    {
        // A failure while reading one port's properties leaves that port with a partly filled
        // dictionary. A failure while listing ports adds the message as a string entry after the
        // ports already listed.
        var list = new List<object>();
        try
        {
            foreach (string pn in psp.PortNames)
            {
                SpecPort sp = psp.Port(pn);
                var props = new Dictionary<string, object>();
                try { foreach (string k in sp.PropNames) props[k] = Modeler.PortProp(sp, k); } catch { }
                list.Add(new { name = pn, endType = sp.EndCondition, nd = Nd.Display(sp.NominalDiameter), props });
            }
        }
        catch (Exception x) { list.Add("ports: " + x.Message); }
        return list;
    }

    private static object SpecParts(string spec, string type, string size)
    {
        var sm = SpecManager.GetSpecManager();
        spec = ModelConventions.EnsureSpecLoaded(spec, null);
        // Without a size, parts of the type are selected across all sizes.
        SpecPartReader s = string.IsNullOrEmpty(size)
            ? sm.SelectParts(spec, type)
            : sm.SelectParts(spec, type, Nd.Parse((string)size, ModelConventions.ProjectImperial()));
        var list = new List<object>();
        int shown = 0;
        // shown is checked after Next, so at most 25 parts are listed. The reader also advances
        // once more past the 25th part before the loop stops.
        while (s.Next() && shown++ < 25)
        {
            var p = s.Current;
            var props = new Dictionary<string, object>();
            // Keeps only non-null, non-empty values, stored as strings. An exception stops the
            // loop and keeps the properties read so far.
            try { foreach (string k in p.PropNames) { object v = p.PropValue(k); if (v != null && v.ToString() != "") props[k] = v.ToString(); } } catch { }
            list.Add(new { p.Name, p.Type, p.Spec, p.PartGuid, p.PartId, nd = Nd.Display(p.NominalDiameter), unit = p.LinearUnit.ToString(), p.Definition, p.Domain, ports = Ports(p), props });
        }
        return list;
    }
}
