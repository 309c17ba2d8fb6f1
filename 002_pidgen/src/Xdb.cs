/*
 * Reads, writes and applies the external-data mapping that links the P&ID project part's class
 * tables to rows of an outside SQL database. Manager resolves the open project's PnId part, its
 * database and its reference manager, and Status and Reload both start from it. Write and Parse
 * work only on XDB.edf files on disk, so they need no open project; Write refuses the one that is
 * open. Reload copies external values into item properties, either through the reference's own
 * Fill or, for one drawing, row by row. When the reference yields nothing, Reload falls back to
 * QueryByTrimmedKey, which shares EnsureOpen's reflective access to the datasource's private
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.ProjectManager;

namespace pidgen;

/// //<summary>
/// 
/// External data DB reference management. ExternDBViews on an item join the
/// item's class tables with rows of an external SQL database; the mapping is
/// the project's XDB.edf -- the whole-database datasource plus per-part
/// reference sets mapping this project's classes/properties to the DB's
/// tables. The API reads and writes it (PnPXDbReferenceManager.ToXmlFile);
/// Plant 3D reads it when a project opens.
/// </summary>
static class Xdb
{
    /// <summary>
    /// Returns the three objects every live operation needs as one tuple, so callers fail early
    /// with an ApiException instead of meeting a null later.
    /// </summary>
    static (Autodesk.ProcessPower.ProjectManager.Project project,
            Autodesk.ProcessPower.DataObjects.PnPDatabase db,
            Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager xman) Manager()
    {
        // Only the "PnId" project part is used, so the whole live side of this class works on the
        // P&ID part alone.
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.ProjectPart("PnId")
            ?? throw new ApiException("No Plant 3D project is open.");
        var db = project.DataLinksManager.GetPnPDatabase();
        // A project without XDB.edf has no reference manager, and Status and Reload cannot proceed
        // without it.
        var xman = db.XDbReferenceManager
            ?? throw new ApiException("This project has no external data configuration (XDB.edf).");
        return (project, db, xman);
    }

    // --- current state --------------------------------------------------

    public static object Status()
    {
        var m = Manager();
        var datasources = new List<object>();
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbDatasource ds in m.xman.Datasources)
        {
            // All three stay null when the connection string is missing or has none of these keys.
            string kind = null, server = null, catalog = null;
            try
            {
                // Each ';' part is split on its first '=' only, so a value that itself contains
                // '=' survives. For example, "Provider=SQLOLEDB;Data Source=srv;Initial
                // Catalog=db" gives kind "SQLOLEDB", server "srv" and catalog "db". Parts without
                // '=' are skipped, and a repeated key keeps its last value.
                foreach (var part in (ds.ConnectionString ?? "").Split(';'))
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var key = kv[0].Trim().ToLowerInvariant();
                    if (key == "provider") kind = kv[1].Trim();
                    else if (key == "data source") server = kv[1].Trim();
                    else if (key == "initial catalog") catalog = kv[1].Trim();
                }
            }
            catch { }
            bool online = false;
            string err = null;
            try
            {
                // Status is not read-only: a datasource that is not connected is asked to connect
                // with null credentials. A failure only fills error for that entry and does not
                // stop the loop.
                online = ds.IsConnected;
                if (!online)
                {
                    ds.Connect(null, null);
                    online = ds.IsConnected;
                }
            }
            catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
            datasources.Add(new { name = ds.Name, kind, server, catalog, connected = online, error = err });
        }
        var references = new List<object>();
        // The project-part reference set is preferred, and the top-level References collection is
        // used if that set is null or throws. Each lookup fails silently, so refs may stay null
        // and the list stays empty.
        Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection refs = null;
        try { refs = m.xman.ProjectReference?.References; } catch { }
        if (refs == null) try { refs = m.xman.References; } catch { }
        if (refs != null) foreach (Autodesk.ProcessPower.DataObjects.PnPXDbReference r in refs)
        {
            string valid;
            // Validation is run against the same manager, and its result is reported as text. An
            // exception becomes an "error: ..." string instead of aborting the report.
            try { valid = r.Validate(m.xman).ToString(); }
            catch (Exception e) { valid = "error: " + e.Message; }
            references.Add(new
            {
                name = r.Name,
                referencingTable = r.Referencing?.TableName,
                foreignKey = r.Referencing?.ForeignKey is { } fk ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<string>(fk)) : null,
                referencedDatasource = r.Referenced?.DatasourceName,
                referencedTable = r.Referenced?.TableName,
                primaryKey = r.Referenced?.PrimaryKey is { } pk ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<string>(pk)) : null,
                columnMap = r.ColumnMap?.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry>()
                    .Select(e => new { local = e.LocalColumn, external = e.ExternalColumn }).ToList(),
                valid,
                extension = r.IsExtension,
            });
        }
        return new
        {
            project = m.project.OwnerPlantProject?.Name,
            newXdb = m.xman.IsNewXDb,
            datasources,
            references,
        };
    }

    /// //<summary>Point this project at a supplier's external database: take the "source" datasource definition out of the supplier's XDB.edf,
    /// merge it into this project's XDB.edf together with the mapping file (the per-reference set: class -> the supplier's
    /// connection + tables + column map).
    /// The drawings' data refreshes from the new database when the project is open (open_project / reload_xdb).
    ///</summary>
    public static object Write(string projectFolder, string sourceXdb, string datasourceName,
        string mappingFile, string projectPart)
    {
        // A folder counts as a project only if it holds Project.xml; nothing is written otherwise.
        if (!File.Exists(Path.Combine(projectFolder, "Project.xml")))
            throw new ApiException("Not a project folder: " + projectFolder);
        var open = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
        // Both paths are compared in full form with any trailing slash or backslash trimmed and letter case
        // ignored, so "C:\P\" and "c:\p" count as the same folder.
        if (open != null && string.Equals(Path.GetFullPath(open.ProjectFolderPath).TrimEnd('\\', '/'),
            Path.GetFullPath(projectFolder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            throw new ApiException("That project is open in Plant 3D. Switch to another project first (open_project); " +
                                   "Plant 3D reads XDB.edf when a project opens.");
        // Both inputs are checked before anything is loaded or backed up, so a bad path leaves
        // XDB.edf untouched.
        if (!File.Exists(sourceXdb)) throw new ApiException("File not found: " + sourceXdb);
        if (!File.Exists(mappingFile)) throw new ApiException("File not found: " + mappingFile);
        // Blank arguments fall back to the "PnId" part and the "InstrumentIndex" datasource name.
        projectPart = string.IsNullOrWhiteSpace(projectPart) ? "PnId" : projectPart;
        datasourceName = string.IsNullOrWhiteSpace(datasourceName) ? "InstrumentIndex" : datasourceName;

        var src = Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager.FromXmlFile(sourceXdb);
        Autodesk.ProcessPower.DataObjects.PnPXDbDatasource srcDs = null;
        // Names are matched ignoring case, and the first match wins.
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbDatasource d in src.Datasources)
            if (string.Equals(d.Name, datasourceName, StringComparison.OrdinalIgnoreCase)) { srcDs = d; break; }
        if (srcDs == null) throw new ApiException($"No data source '{datasourceName}' in {sourceXdb}.");
        var dest = Path.Combine(projectFolder, "XDB.edf");
        // If the project has no XDB.edf yet, an empty manager is started and the file is created
        // at the end.
        var xman = File.Exists(dest)
            ? Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager.FromXmlFile(dest) : new Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager();
        // The backup is overwritten on every run, so XDB.edf.bak holds only the state before the
        // latest write.
        if (File.Exists(dest)) File.Copy(dest, dest + ".bak", true);
        // At most one datasource with the same name is removed. The break also ends enumeration
        // before the collection changes under it.
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbDatasource d in xman.Datasources)
            if (string.Equals(d.Name, srcDs.Name, StringComparison.OrdinalIgnoreCase)) { xman.Datasources.Remove(d); break; }
        // A fresh datasource is built with the connection string and each parameter copied by name
        // and value, rather than adding the object read from the source file.
        var ds = new Autodesk.ProcessPower.DataObjects.PnPXDbDatasource(srcDs.Name)
        {
            ConnectionString = srcDs.ConnectionString,
        };
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbConnectionParameter p in srcDs.Parameters)
            ds.Parameters.Add(new Autodesk.ProcessPower.DataObjects.PnPXDbConnectionParameter(p.Name, p.Value));
        xman.Datasources.Add(ds);

        // The reference set for the project part is found ignoring case, or created and added if
        // absent, so later loops always have a set to fill.
        Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference pset = null;
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference p in xman.ProjectReferences)
            if (string.Equals(p.ProjectPart, projectPart, StringComparison.OrdinalIgnoreCase)) { pset = p; break; }
        if (pset == null)
        {
            pset = new Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference(projectPart);
            xman.ProjectReferences.Add(pset);
        }
        var doc = new System.Xml.XmlDocument();
        doc.Load(mappingFile);
        var entries = new List<object>();
        // Each element child of the mapping file's root describes one reference. Comments and text
        // nodes are skipped on the next line.
        foreach (System.Xml.XmlNode n in doc.DocumentElement.ChildNodes)
        {
            if (n.NodeType != System.Xml.XmlNodeType.Element) continue;
            // The reference name comes from a Name child if present, otherwise from the element's
            // own tag name.
            var name = n.SelectSingleNode("Name")?.InnerText ?? n.Name;
            // An existing reference with the same name is dropped first, so rerunning with the
            // same mapping replaces entries instead of duplicating them.
            foreach (Autodesk.ProcessPower.DataObjects.PnPXDbReference old in pset.References)
                if (string.Equals(old.Name, name, StringComparison.OrdinalIgnoreCase)) { pset.References.Remove(old); break; }
            var r = new Autodesk.ProcessPower.DataObjects.PnPXDbReference(name);
            var fk = new System.Collections.Specialized.StringCollection();
            // Key columns are read from the <string> children, in document order; a missing key
            // section leaves an empty collection.
            foreach (System.Xml.XmlNode k in n.SelectNodes("Referencing/ForeignKey/string")) fk.Add(k.InnerText);
            var pk = new System.Collections.Specialized.StringCollection();
            foreach (System.Xml.XmlNode k in n.SelectNodes("Referenced/PrimaryKey/string")) pk.Add(k.InnerText);
            r.Referencing = new Autodesk.ProcessPower.DataObjects.PnPXDbReferencingKey(n.SelectSingleNode("Referencing/TableName")?.InnerText, fk);
            // A reference that names no datasource is bound to the datasource just merged.
            r.Referenced = new Autodesk.ProcessPower.DataObjects.PnPXDbReferencedKey(
                n.SelectSingleNode("Referenced/DatasourceName")?.InnerText ?? datasourceName,
                n.SelectSingleNode("Referenced/TableName")?.InnerText, pk);
            var mapped = new List<string>();
            // Each ColumnMap child maps a local column, taken from its Name or tag, to an external
            // column. Entries with no ExternalColumn are left out of both the map and the report.
            foreach (System.Xml.XmlNode m in n.SelectNodes("ColumnMap/*"))
            {
                var cm = m.SelectSingleNode("Name")?.InnerText ?? m.Name;
                var cs = m.SelectSingleNode("ExternalColumn")?.InnerText;
                if (string.IsNullOrEmpty(cs)) continue;
                r.ColumnMap.Add(new Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry(cm, cs));
                // The report lists each kept pair as "local<-external", for example
                // "Manufacturer<-MFR".
                mapped.Add(cm + "<-" + cs);
            }
            // Only the text "true", in any case, marks an extension; a missing or other value
            // means false.
            r.IsExtension = string.Equals(n.SelectSingleNode("IsExtension")?.InnerText, "true", StringComparison.OrdinalIgnoreCase);
            pset.References.Add(r);
            entries.Add(new { name = name, table = r.Referencing.TableName, foreignKey = fk.Cast<string>().ToList(), columns = mapped });
        }
        xman.ToXmlFile(dest);
        // The written file is read back, and its datasource and reference names are returned, so
        // the caller sees what a later load will find.
        var back = Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager.FromXmlFile(dest);
        return new
        {
            file = dest,
            datasource = ds.Name,
            mapped = entries,
            verify = new
            {
                datasources = back.Datasources.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbDatasource>().Select(d => d.Name).ToList(),
                projectReferences = back.ProjectReferences.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference>().Select(p =>
                    new { part = p.ProjectPart, references = p.References.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbReference>().Select(x => x.Name).ToList() }).ToList(),
            },
            note = "open_project this folder; xdb_status shows what Plant 3D loaded.",
        };
    }

    // --- parse a file without applying it ----------------------------------

    public static object Parse(string path)
    {
        // Parse only reads the file; nothing is written or connected.
        if (!File.Exists(path)) throw new ApiException("File not found: " + path);
        var xman = Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager.FromXmlFile(path);
        // Shared by the top-level and per-part lists; it reports the column map as a count rather
        // than its entries.
        object Ref(Autodesk.ProcessPower.DataObjects.PnPXDbReference r) => new
        {
            name = r.Name,
            referencingTable = r.Referencing?.TableName,
            foreignKey = r.Referencing?.ForeignKey is { } fk ? fk.Cast<string>().ToList() : null,
            referencedDatasource = r.Referenced?.DatasourceName,
            referencedTable = r.Referenced?.TableName,
            primaryKey = r.Referenced?.PrimaryKey is { } pk ? pk.Cast<string>().ToList() : null,
            columnMap = r.ColumnMap?.Count,
            extension = r.IsExtension,
        };
        return new
        {
            file = path,
            newXdb = xman.IsNewXDb,
            datasources = xman.Datasources.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbDatasource>().Select(d => d.Name).ToList(),
            references = xman.References.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbReference>().Select(Ref).ToList<object>(),
            projectReferences = xman.ProjectReferences.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference>().Select(p => new
            {
                name = p.Name,
                part = p.ProjectPart,
                references = p.References?.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbReference>().Select(Ref).ToList<object>(),
            }).ToList(),
        };
    }

    /// <summary>Open an external datasource if Plant hasn't (it skips ones it can't reach at
    /// project load).</summary>
    static void EnsureOpen(Autodesk.ProcessPower.DataObjects.PnPXDbDatasource ds)
    {
        // A null datasource, such as one whose name is not in the collection, is ignored.
        if (ds == null) return;
        try
        {
            // The connection object is read from the private field m_connection by reflection. If
            // the field cannot be found, cm is null and Connect is always attempted.
            var cm = typeof(Autodesk.ProcessPower.DataObjects.PnPXDbDatasource)
                .GetField("m_connection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var conn = cm?.GetValue(ds) as System.Data.Common.DbConnection;
            // Connect is called with empty credentials only when there is no connection or it is
            // not open.
            if (conn == null || conn.State != System.Data.ConnectionState.Open)
                ds.Connect(string.Empty, string.Empty);
            // The field is read again after Connect, so the state check below sees whatever
            // connection the datasource holds now.
            conn = cm?.GetValue(ds) as System.Data.Common.DbConnection;
            // Any failure is swallowed; callers find out through a null connection or a failing
            // query.
            if (conn != null && conn.State != System.Data.ConnectionState.Open) conn.Open();
        }
        catch { }
    }

    /// <summary>
    /// Fallback lookup for one row whose foreign-key value ends in '?'. It strips those marks and
    /// queries the external table directly by primary key. It returns local-column/value pairs, or
    /// null whenever anything does not fit or fails.
    /// </summary>
    static List<(string column, string value)> QueryByTrimmedKey(
        Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager xman,
        Autodesk.ProcessPower.DataObjects.PnPXDbReference r,
        Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, int row)
    {
        try
        {
            // Composite keys are not handled: both keys must have exactly one column.
            if (r.Referencing.ForeignKey.Count != 1 || r.Referenced.PrimaryKey.Count != 1) return null;
            var fkProp = r.Referencing.ForeignKey[0];
            var sc = new System.Collections.Specialized.StringCollection { fkProp };
            var got = dlm.GetProperties(row, sc, true);
            // Only a non-empty key value ending in '?' goes on. TrimEnd removes every trailing
            // mark, so "FT-101??" is looked up as "FT-101".
            if (got.Count != 1 || string.IsNullOrEmpty(got[0]) || !got[0].EndsWith("?")) return null;
            var link = got[0].TrimEnd('?');
            var ds = xman.Datasources[r.Referenced.DatasourceName];
            if (ds == null) return null;
            EnsureOpen(ds);
            var cm = typeof(Autodesk.ProcessPower.DataObjects.PnPXDbDatasource)
                .GetField("m_connection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var conn = cm?.GetValue(ds) as System.Data.Common.DbConnection;
            if (conn == null) return null;
            var map = r.ColumnMap.Cast<Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry>().ToList();
            using var cmd = conn.CreateCommand();
            // Identifiers are bracket-quoted with ']' doubled, and the table name is split on '.'
            // so "dbo.Tags" becomes [dbo].[Tags]. The key value is passed as a positional '?'
            // parameter, not spliced into the SQL.
            cmd.CommandText = $"SELECT {string.Join(", ", map.Select(c => "[" + c.ExternalColumn.Replace("]", "]]") + "]"))} " +
                              $"FROM {string.Join(".", r.Referenced.TableName.Split('.').Select(p => "[" + p.Replace("]", "]]") + "]"))} WHERE [{r.Referenced.PrimaryKey[0].Replace("]", "]]")}] = ?";
            var prm = cmd.CreateParameter();
            prm.Value = link;
            cmd.Parameters.Add(prm);
            using var rd = cmd.ExecuteReader();
            // Only the first matching row is used.
            if (!rd.Read()) return null;
            var outp = new List<(string, string)>();
            // Reader column i corresponds to map[i], because the SELECT list was built from the
            // map in the same order. Null or empty values are left out.
            for (int i = 0; i < map.Count; i++)
                if (!rd.IsDBNull(i))
                {
                    var s = rd.GetValue(i)?.ToString();
                    if (!string.IsNullOrEmpty(s)) outp.Add((map[i].LocalColumn, s));
                }
            return outp.Count > 0 ? outp : null;
        }
        catch { return null; }
    }

    /// //<summary>Refresh mapped property values from the external database:
    /// for one drawing's items when a drawing is given, otherwise for the whole project.
    /// Extension sets are skipped.
    ///</summary>
    public static object Reload(string className, string drawing, Log log)
    {
        // Throws if no project is open or it has no XDB.edf.
        var m = Manager();
        var dlm = m.project.DataLinksManager;
        int drawingId = 0;
        if (!string.IsNullOrEmpty(drawing))
        {
            // Drawing names are compared without extension and ignoring case, so "PID-001.dwg"
            // matches a project drawing named "pid-001".
            var f = System.Linq.Enumerable.FirstOrDefault(m.project.GetPnPDrawingFiles(),
                d => string.Equals(System.IO.Path.GetFileNameWithoutExtension(d.Name), System.IO.Path.GetFileNameWithoutExtension(drawing),
                                   StringComparison.OrdinalIgnoreCase))
                ?? throw new ApiException($"No P&ID drawing named '{drawing}' in the project.");
            // A drawing that has never been saved into the project database has no id yet, and
            // there would be no rows to refresh.
            drawingId = dlm.GetDrawingId(f.DrawingGuid);
            if (drawingId <= 0) throw new ApiException($"Drawing {f.Name} has no rows in the project database yet.");
        }
        // A new-style XDB keeps references per project part, while an older one uses the top-level
        // collection.
        var refs = m.xman.IsNewXDb ? m.xman.ProjectReference?.References : null;
        if (refs == null) refs = m.xman.References;
        if (!string.IsNullOrEmpty(className) && !m.db.Tables.Contains(className))
            throw new ApiException($"No class '{className}'.");
        var sets = new List<object>();
        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbReference r in refs)
        {
            var tbl = r.Referencing?.TableName;
            if (tbl == null || r.IsExtension) continue;
            // A reference applies when its table is the class itself, an ancestor or a descendant.
            // This way a filter on a subclass still picks up a mapping defined on a base class,
            // and the reverse.
            if (!string.IsNullOrEmpty(className) && !(m.db.Tables[className].IsKindOf(tbl) || m.db.Tables[tbl].IsKindOf(className))) continue;
            try
            {
                if (drawingId > 0)
                {
                    // The row ids of this table that belong to the chosen drawing; the loaded
                    // external rows are limited to these.
                    var rows = dlm.SelectAcPpRowIds(drawingId, tbl);
                    // The datasource is opened before loading because Plant 3D may have left it
                    // closed at project load.
                    EnsureOpen(m.xman.Datasources[r.Referenced.DatasourceName]);
                    if (rows.Count > 0) r.LoadReferencedRows(rows);
                    // Push each row's external values into the drawing's data directly.
                    var dest = m.db.Tables[tbl];
                    int got = 0, setRows = 0, misses = 0;
                    foreach (int rid in rows)
                    {
                        var row = System.Linq.Enumerable.FirstOrDefault(dest.Select($"PnPID={rid}"));
                        if (row == null) { misses++; continue; }
                        var cols = new System.Collections.Specialized.StringCollection();
                        var vals = new System.Collections.Specialized.StringCollection();
                        foreach (Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry cmpe in r.ColumnMap)
                        {
                            object v;
                            // A closed connection surfaces as InvalidOperationException, so the
                            // datasource is reopened and the value fetched once more. Any other
                            // failure just skips that column.
                            try { v = r.GetColumnValue(cmpe, row); }
                            catch (InvalidOperationException)
                            {
                                EnsureOpen(m.xman.Datasources[r.Referenced.DatasourceName]);
                                try { v = r.GetColumnValue(cmpe, row); } catch { continue; }
                            }
                            catch { continue; }
                            if (v == null || v is DBNull) continue;
                            var s = v.ToString();
                            if (s.Length == 0) continue;
                            cols.Add(cmpe.LocalColumn);
                            vals.Add(s);
                        }
                        // If the reference produced no values for this row, the trimmed-key query
                        // gets a chance before the row counts as a miss.
                        if (cols.Count == 0)
                        {
                            var alt = QueryByTrimmedKey(m.xman, r, dlm, rid);
                            if (alt != null)
                                foreach (var (c2, v2) in alt)
                                {
                                    cols.Add(c2);
                                    vals.Add(v2);
                                }
                        }
                        // misses counts rows missing from the table and rows with no external
                        // values at all.
                        if (cols.Count == 0) { misses++; continue; }
                        got++;
                        // valuesPushed sums property values written, not rows. A failing write is
                        // logged and the loop continues with the next row.
                        try { dlm.SetProperties(rid, cols, vals); setRows += cols.Count; }
                        catch (Exception e) { log.Note($"row {rid}: {e.Message}"); }
                    }
                    sets.Add(new { set = r.Name, table = tbl, external = true, rows = rows.Count, updated = got, notFound = misses, valuesPushed = setRows });
                }
                else
                {
                    // Without a drawing, the whole table is filled through the reference, and
                    // AcceptChanges then commits the table changes.
                    r.Fill();   // pushes external values into the items' data
                    m.db.AcceptChanges();
                    sets.Add(new { set = r.Name, table = tbl, filled = true });
                }
            }
            catch (Exception e) { sets.Add(new { set = r.Name, table = tbl, error = e.GetType().Name + ": " + e.Message }); }
        }
        // Sets that failed still count here, so the exception means no reference applied at all,
        // whether none exists or the class filter excluded every one.
        if (sets.Count == 0) throw new ApiException(string.IsNullOrEmpty(className) ? "This project has no mapped properties." : $"No mapping applies to class '{className}'.");
        return new
        {
            sets,
            drawing = drawingId > 0 ? drawing : null,
            note = drawingId > 0
                ? "Mapped properties of that drawing's items were refreshed from the external database into the drawing's data; read_drawing shows them and save_drawing keeps them (the drawing must be open)."
                : "Mapped properties were refreshed from the external database for the whole project (this walks every mapped item; large projects take long); read_drawing shows the new values.",
        };
    }
}
