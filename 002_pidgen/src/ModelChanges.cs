/*
 * Checks a JSON model change set against the current drawing and turns it into readable plan
 * lines, errors and warnings. The change set holds deletions, updates, and new equipment, pipes
 * and inline parts. Only an error-free set gets a temporary overlay and is written to a JSON file
 * under a generated id. Apply later reads that stored set back. It refuses to run if the model's
 * fingerprint differs from the one recorded at preview time, then runs deletes, updates and
 * creates through a Modeler in that order and reports what was built. Find, Describe and
 * DescribeEnd resolve "#handle" or tag references for the preview's messages.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnP3dParts;
using Autodesk.ProcessPower.PnP3dProjectParts;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using static System.Environment;
using static System.IO.File;

namespace pidgen
{
    /// <summary>
    /// Turns a model change set (create/delete/update parts) into a plan and a preview overlay, stores it,
    /// and, once approved, applies it to the current model.
    /// </summary>
    internal static class ModelChanges
    {
        /// <summary>For preview notes/plan lines: the P&ID item a part is linked to (its identifier + item
        /// type), so the user sees what the link will be made to.</summary>
        private static string PidPlan(string pid, string what, List<string> errors)
        {
            // An empty pid means no link, so the empty suffix leaves the plan line unchanged.
            if (string.IsNullOrWhiteSpace(pid)) return "";
            int row;
            // A failed lookup becomes an error instead of aborting the preview, so every other
            // problem is still collected. The empty return lets the caller finish its plan line.
            try { row = PidTo3d.ResolveRow(pid); }
            catch (Exception ex) { errors.Add(what + ": P&ID lookup failed (" + ex.Message + ")."); return ""; }
            // A row of zero or less counts as no match. Like every error, this stops the preview
            // before anything is stored.
            if (row <= 0) { errors.Add(what + ": no P&ID item matches pid '" + pid + "' (see read_pid_for_3d)."); return ""; }
            // The suffix is appended directly before the plan line's closing period, e.g. "... at
            // (0, 0, 0), linked to <item>."
            return ", linked to " + PidTo3d.Describe(row);
        }

        /// <summary>The persisted change set, enough to re-validate against the model and apply.</summary>
        public sealed class Stored
        {
            public string Id { get; set; }
            public string Drawing { get; set; }
            /// <summary>
            /// The model fingerprint taken at preview time; Apply compares it with a fresh read and
            /// refuses to run when they differ.
            /// </summary>
            public string Fingerprint { get; set; }
            public List<string> Plan { get; set; }
            /// <summary>
            /// The change set re-serialized with the output options; Apply deserializes it again
            /// with Layout.JsonOptions.
            /// </summary>
            public string Changes { get; set; }
            public string Kind { get; set; } = "model";
        }

        /// <summary>
        /// Returns one of two anonymous shapes: ok = false with errors and the partial plan, or a
        /// changesetId with plan and warnings. All checks run before deciding, so the user sees
        /// every problem at once.
        /// </summary>
        public static object Preview(Document doc, DataLinksManager dlm, JsonNode changesNode, bool zoom,
                                     string changeSetDir, JsonSerializerOptions outOpts, Log log)
        {
            ModelChangeSet changes;
            // Malformed input surfaces as an ApiException carrying the serializer's message.
            try { changes = JsonSerializer.Deserialize<ModelChangeSet>(changesNode, Layout.JsonOptions); }
            catch (JsonException ex) { throw new ApiException("The change set is not valid JSON for the model change-set format: " + ex.Message); }
            if (changes == null) throw new ApiException("'changes' is empty.");
            // JSON can set "create" to null despite the default, and the loops below read layout
            // lists directly.
            changes.Create ??= new ModelLayout();

            ModelReader.ModelInfo model;
            // The model read gives the parts used for reference lookups and the fingerprint stored
            // for Apply.
            using (doc.LockDocument()) model = ModelReader.Read(doc.Database, Path.GetFileName(doc.Name), dlm);

            var plan = new List<string>();
            var errors = new List<string>();
            var notes = new List<string>();
            // The set is shared by equipment, pipes and inline items, so an id reused across kinds
            // counts as a duplicate. DescribeEnd uses it to recognise new ids. Pipe ends can
            // therefore name equipment, earlier pipes or the pipe itself, but not inline items or
            // later pipes, which are added afterwards.
            var newIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Decides how pipe sizes are parsed below.
            bool imperial = ModelConventions.ProjectImperial();

            foreach (var key in changes.Delete)
            {
                // Describe returns null for no match. For an ambiguous tag it records an error and
                // returns the key, so a plan line is still added but the errors block the preview.
                var what = Describe(model, key, errors);
                if (what == null) errors.Add("delete: nothing in the model matches '" + key + "'.");
                else plan.Add("Delete " + what + ".");
            }
            foreach (var u in changes.Update)
            {
                // An update whose reference resolves to nothing is skipped entirely.
                var what = Describe(model, u.Ref, errors);
                if (what == null)
                {
                    errors.Add("update: nothing in the model matches '" + u.Ref + "'.");
                    continue;
                }
                // An update with no props and no moveBy adds no plan line; if nothing else adds
                // one, the empty-plan check reports the set as empty.
                if (u.Props.Count > 0) plan.Add($"Set {what}: {string.Join(", ", u.Props.Select(p => p.Key + " = " + p.Value))}.");
                if (u.MoveBy != null)
                {
                    // Fewer than three values is an error; values beyond the third are ignored.
                    if (u.MoveBy.Length < 3) errors.Add("update " + u.Ref + ": moveBy needs [dx, dy, dz].");
                    else plan.Add($"Move {what} by ({u.MoveBy[0]}, {u.MoveBy[1]}, {u.MoveBy[2]}).");
                }
            }

            // Creates: each item is checked and added to the plan; no overlay is drawn until the change set
            // is error-free.
            var layout = changes.Create;
            foreach (var e in layout.Equipment)
            {
                // Without an id the remaining checks for this item are skipped.
                if (string.IsNullOrWhiteSpace(e.Id)) { errors.Add("equipment: every item needs an 'id'."); continue; }
                // A duplicate is reported but the item is still checked and planned.
                if (!newIds.Add(e.Id)) errors.Add("equipment " + e.Id + ": duplicate id.");
                if (e.At == null || e.At.Length < 3) errors.Add("equipment " + e.Id + ": 'at' needs [x, y, z].");
                string file = null;
                // Item2 of the loaded type is a path and only its file name is shown. On failure
                // the plan line falls back to the package name.
                try { file = Path.GetFileName(EquipmentTypes.Load(e.Package).Item2); }
                catch (ApiException ex) { errors.Add("equipment " + e.Id + ": " + ex.Message); }
                string props = e.Props.Count == 0 ? "" : " with " + string.Join(", ", e.Props.Select(p => p.Key + " = " + p.Value));
                string @params = e.Params.Count == 0 ? "" : " (" + string.Join(", ", e.Params.Select(p => $"{p.Key}={p.Value}")) + ")";
                // The plan line needs a valid position. Rotation is shown only when it is non-zero
                // beyond 1e-9, e.g. 90 gives " rotated 90°".
                if (e.At != null && e.At.Length >= 3)
                    plan.Add($"Add equipment {e.Id} from {file ?? e.Package}{@params} at ({e.At[0]}, {e.At[1]}, {e.At[2]}){(Math.Abs(e.Rotation) > 1e-9 ? $" rotated {e.Rotation}°" : "")}{props}{PidPlan(e.Pid, "equipment " + e.Id, errors)}.");
            }
            foreach (var p in layout.Pipes)
            {
                if (string.IsNullOrWhiteSpace(p.Id)) { errors.Add("pipes: every pipe needs an 'id'."); continue; }
                if (!newIds.Add(p.Id)) errors.Add("pipe " + p.Id + ": duplicate id.");
                if (string.IsNullOrWhiteSpace(p.Spec)) errors.Add("pipe " + p.Id + ": 'spec' is required.");
                try
                {
                    // The parsed value is discarded; the call only validates the size, throwing
                    // ApiException on bad input.
                    if (!string.IsNullOrWhiteSpace(p.Size)) Nd.Parse(p.Size, imperial);
                    else errors.Add("pipe " + p.Id + ": 'size' is required.");
                }
                catch (ApiException ex) { errors.Add("pipe " + p.Id + ": " + ex.Message); }

                // Entries with fewer than three coordinates, and null entries, are dropped.
                // Comparing counts reveals them: three points with one [1, 2] leaves two, and an
                // error.
                var pts = (p.Points ?? new List<double[]>()).Where(x => x is { Length: >= 3 }).ToList();
                if (p.Points != null && pts.Count != p.Points.Count)
                    errors.Add("pipe " + p.Id + ": every point needs [x, y, z].");
                // Each given port counts as one point. A from port plus one point makes two and
                // passes; a lone to port with no points makes one and fails.
                int ends = (p.From != null ? 1 : 0) + (p.To != null ? 1 : 0);
                if (pts.Count + ends < 2)
                    errors.Add("pipe " + p.Id + ": give at least two points, or from/to ports.");

                var dims = new List<string>();
                if (p.LineNumber != null) dims.Add($"line number {p.LineNumber}");
                // The line number comes first, then Props and GroupProps together.
                dims.AddRange(p.Props.Concat(p.GroupProps).Select(x => x.Key + " = " + x.Value));
                // DescribeEnd runs for from, then to, and may add errors while building this line.
                plan.Add($"Add pipe {p.Id}: {p.Size} {p.Spec} from {DescribeEnd(p.From, "from", errors, newIds, model, p)} to {DescribeEnd(p.To, "to", errors, newIds, model, p)} through {pts.Count} points{(dims.Count > 0 ? " with " + string.Join(", ", dims) : "")}; elbows at corners, flanges at flanged ports{PidPlan(p.Pid, "pipe " + p.Id, errors)}.");
            }
            foreach (var ip in layout.Inline)
            {
                if (string.IsNullOrWhiteSpace(ip.Id)) { errors.Add("inline: every item needs an 'id'."); continue; }
                if (!newIds.Add(ip.Id)) errors.Add("inline " + ip.Id + ": duplicate id.");
                if (ip.At == null || ip.At.Length < 3) errors.Add("inline " + ip.Id + ": 'at' needs [x, y, z].");

                // Where it goes: the pipe it is spliced into. A new pipe is referred to by its id ("on": "p1");
                // a pipe already in the model by its handle or Tag.
                string target;
                // The target is resolved as a new pipe id in this change set first, then as a
                // model part via handle or tag.
                if (string.IsNullOrWhiteSpace(ip.On))
                {
                    errors.Add("inline " + ip.Id + ": 'on' (pipe id or #handle) is required."); target = "?";
                }
                else if (layout.Pipes.Any(p => string.Equals(p.Id, ip.On, StringComparison.OrdinalIgnoreCase)))
                {
                    target = "new pipe " + ip.On;
                }
                else
                {
                    // An ambiguous tag makes Find return null, so it is reported as "not a pipe".
                    var p = Find(model, ip.On, out _);
                    if (p == null || p.Kind != "pipe")
                    {
                        errors.Add($"inline {ip.Id}: 'on' {ip.On} is not a pipe in the model.");
                        target = ip.On;
                    }
                    else
                    {
                        target = "pipe " + p.Handle;
                        // The centreline check is skipped without a position or without a stored
                        // start point.
                        if (ip.At != null && ip.At.Length >= 3 && p.Start != null)
                        {
                            // Distance from the requested point to the segment from Start to End.
                            // For example, a point 2.5 units off gives a warning, not an error,
                            // because the threshold is 1.0.
                            double off = new LineSegment3d(Model.Pt(p.Start), Model.Pt(p.End)).GetDistanceTo(Model.Pt(ip.At));
                            if (off > 1.0) notes.Add($"inline {ip.Id} is {off:0.##} from pipe {p.Handle}'s centreline; it will be moved onto the pipe.");
                        }
                    }
                }
                // Match predicates are listed as "key ~ value".
                string match = ip.Match.Count == 0 ? "" : " matching " + string.Join(", ", ip.Match.Select(x => x.Key + " ~ " + x.Value));
                // A null Type is shown as "Valve".
                if (ip.At != null && ip.At.Length >= 3)
                    plan.Add($"Insert {ip.Type ?? "Valve"}{match} {ip.Id} into {target} at ({ip.At[0]}, {ip.At[1]}, {ip.At[2]})" + (ip.Props.Count > 0 ? " with " + string.Join(", ", ip.Props.Select(x => x.Key + " = " + x.Value)) : "") + PidPlan(ip.Pid, "inline " + ip.Id, errors) + ".");
            }
            // A set that produced no plan line at all is treated as an error.
            if (plan.Count == 0) errors.Add("The change set is empty.");

            if (errors.Count > 0)
            {
                // Removes any earlier overlay so a stale preview is not left showing. Nothing is
                // stored on this path.
                Ghosts.Clear(doc);
                return new
                {
                    ok = false,
                    drawing = model.Drawing,
                    errors,
                    warnings = notes,
                    plan,
                    how = "Fix the errors and preview again. Nothing was changed."
                };
            }

            // An overlay failure does not stop the change set from being stored; its message is
            // reported instead of the overlay text.
            int shown = 0;
            GhostSketch sketch = null;
            string failure = null;
            try
            {
                using (doc.LockDocument()) sketch = ModelGhosts.ForChangeSet(doc.Database, changes, model, log);
                Ghosts.Show(doc, sketch);
                // The overlay count decides which overlay text is returned.
                shown = Ghosts.Count;
                // The view zooms to the sketch bounds only when the caller asks.
                if (zoom) ModelGhosts.ZoomTo(doc, sketch.Bounds, true);
            }
            catch (Exception ex)
            {
                failure = "The preview overlay could not be drawn: " + ex.Message;
            }

            Directory.CreateDirectory(changeSetDir);
            // The id is the local time as HHmmss plus six characters of a new GUID, e.g.
            // "143015-3fa2c1", and also names the stored file.
            string id = DateTime.Now.ToString("HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
            var stored = new Stored
            {
                Id = id,
                Kind = "model",
                Drawing = model.Drawing,
                Fingerprint = model.Fingerprint,
                Plan = plan,
                Changes = JsonSerializer.Serialize(changes, outOpts)
            };
            // Written only after validation passed, whether or not the overlay could be drawn.
            WriteAllText(Path.Combine(changeSetDir, id + ".json"), JsonSerializer.Serialize(stored, outOpts));

            // Notes collected while sketching the overlay are added to the warnings.
            if (log.Notes.Count > 0) notes.AddRange(log.Notes);
            // The overlay text appears only when something was shown; otherwise the failure
            // message, which is null if drawing succeeded but showed nothing. plantProcessId is
            // the current process id via the static Environment import.
            return new
            {
                changesetId = id,
                drawing = model.Drawing,
                plan,
                warnings = notes,
                overlay = shown > 0 ? "Shown in Plant 3D as a temporary 3D overlay (cyan = added, red = removed, orange = changed; simplified shapes, not the real parts)."
                                    : failure,
                plantProcessId = ProcessId,
                how = "Nothing has been changed yet. Show this plan to the user and call apply_changes only after they explicitly approve it."
            };
        }

        /// <summary>
        /// Runs no checks beyond the fingerprint comparison; validation happened at preview time.
        /// </summary>
        public static object Apply(Document doc, DataLinksManager dlm, Stored stored, Log log)
        {
            var changes = JsonSerializer.Deserialize<ModelChangeSet>(stored.Changes, Layout.JsonOptions);
            var db = doc.Database;
            ModelReader.ModelInfo model;
            using (doc.LockDocument()) model = ModelReader.Read(db, Path.GetFileName(doc.Name), dlm);
            // A mismatch throws before any change, so an outdated plan is never applied.
            if (model.Fingerprint != stored.Fingerprint)
                throw new ApiException("The model has changed since this change set was previewed. Read the model and preview again.");

            var set = Model.Dlm3d();
            var m = new Modeler(db, dlm, set, log);
            using (doc.LockDocument())
            {
                // Deletes, then updates, then creates all run under one document lock and in this
                // order.
                foreach (var key in changes.Delete) m.Delete(key);
                foreach (var u in changes.Update) m.Apply(u);
                // Same null guard as in Preview, since the stored JSON may carry a null "create".
                m.Create(changes.Create ?? new ModelLayout());
            }

            var built = new List<object>();
            // An open-close transaction only reads back the created parts for the report.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var (mid, oid, kind) in m.Created)
                {
                    // Ids that are null or already erased produce no entry.
                    if (oid.IsNull || oid.IsErased) continue;
                    // A non-Part object leaves part null, so its entry carries no position.
                    var part = tr.GetObject(oid, OpenMode.ForRead) as Part;
                    string tag = null;
                    try
                    {
                        // The tag is read through the data links. Any failure is ignored and the
                        // tag stays null; only a single non-empty value is used.
                        var vals = dlm.GetProperties(oid, new StringCollection { "Tag" }, true);
                        if (vals.Count == 1 && !string.IsNullOrEmpty(vals[0])) tag = vals[0];
                    }
                    catch { }
                    object at = null;
                    // Pipes report both end points; other parts report their position.
                    if (part is Pipe pipe) at = new { from = Model.P(pipe.StartPoint), to = Model.P(pipe.EndPoint) };
                    else if (part != null) at = Model.P(part.Position);
                    // The handle is prefixed with "#", the form Find accepts as a key.
                    built.Add(new { id = mid, handle = "#" + oid.Handle, part = kind, tag, at });
                }
                // Commits a transaction that only read objects.
                tr.Commit();
            }

            // Nothing is saved here; the guidance text depends on whether the log recorded errors.
            return new
            {
                plan = stored.Plan,
                created = built,
                errors = log.ErrorMessages,
                notes = log.Notes,
                saved = false,
                how = log.Errors > 0
                    ? "Some steps failed (see errors); the rest were applied. Not saved. The user can undo the whole change with U (Ctrl+Z) in Plant 3D, then preview a corrected change set."
                    : "Not saved yet. The user can review it in Plant 3D (read_model shows the result) and undo the whole change with U (Ctrl+Z). Call save_drawing once they are happy."
            };
        }

        // ----------------------------------------------------------- find / describe

        /// <summary>The single part in the model matching <paramref name="key"/>: "#handle" or tag.</summary>
        internal static ModelReader.PartInfo Find(ModelReader.ModelInfo model, string key, out int matches)
        {
            matches = 0;
            if (string.IsNullOrWhiteSpace(key)) return null;
            // A key starting with "#" is compared, # included, with each part's handle,
            // case-insensitively.
            if (key.StartsWith("#"))
            {
                var p = model.Parts.FirstOrDefault(x => x.Handle.Equals(key, StringComparison.OrdinalIgnoreCase));
                matches = p != null ? 1 : 0;
                return p;
            }
            // Tags are compared after trimming trailing '?' from both sides, ignoring case, e.g.
            // key "P-101?" matches tag "p-101". Parts without a tag never match.
            var hits = model.Parts.Where(x => x.Tag != null && string.Equals(x.Tag.TrimEnd('?'), key.TrimEnd('?'), StringComparison.OrdinalIgnoreCase)).ToList();
            matches = hits.Count;
            // Several hits return null, but the count lets callers report ambiguity separately
            // from no match.
            return hits.Count == 1 ? hits[0] : null;
        }

        private static string Describe(ModelReader.ModelInfo model, string key, List<string> errors)
        {
            // A null key, such as a missing update ref, simply means no match.
            if (key == null) return null;
            var p = Find(model, key, out int matches);
            // Returning the key after recording the ambiguity stops callers from also reporting
            // "nothing matches".
            if (matches > 1)
            {
                errors.Add($"'{key}' matches {matches} parts; use a #handle.");
                return key;
            }
            // The label prefers tag, then part type, then class, e.g. "P-101 (#1A2B)".
            return p == null ? null : (p.Tag ?? p.PartType ?? p.Class) + " (" + p.Handle + ")";
        }

        private static string DescribeEnd(string key, string role, List<string> errors, HashSet<string> newIds, ModelReader.ModelInfo model, ModelPipe p)
        {
            // A null end is planned as an open pipe end.
            if (key == null) return "an open end";
            // A new id or a part in the model, with an optional ":port" ending.
            var pieces = key.Contains(':') ? key.Substring(0, key.LastIndexOf(':')) : key;
            // The key is split at its last colon, e.g. "e1:N1" gives piece "e1" and port "N1".
            // Without a colon the port is null.
            var port = key.Contains(':') ? key.Substring(key.LastIndexOf(':') + 1) : null;
            // Ids new in this change set are checked before model parts.
            if (newIds.Contains(pieces)) return "new " + pieces + (port != null ? " port " + port : "");
            var what = Describe(model, pieces, errors);
            // An unresolved end is an error; the raw key is returned so the plan line is still
            // built.
            if (what == null)
            {
                errors.Add($"pipe {p.Id}: '{role}' {key} is neither a new id nor a part in the model.");
                return key;
            }
            return what + (port != null ? " port " + port : "");
        }
    }
}

namespace pidgen
{
    /// <summary>
    /// The change-set format for an existing drawing: one JSON file with
    /// additions (a "create" layout), property updates to existing parts and
    /// deletions.
    /// </summary>
    public sealed class ModelChangeSet
    {
        public string Drawing { get; set; }
        /// <summary>
        /// JSON may override the default with null, which Preview and Apply both guard against.
        /// </summary>
        public ModelLayout Create { get; set; } = new ModelLayout();
        public List<ModelUpdate> Update { get; set; } = new List<ModelUpdate>();
        public List<string> Delete { get; set; } = new List<string>();
    }

    public sealed class ModelLayout
    {
        public List<ModelEquipment> Equipment { get; set; } = new List<ModelEquipment>();
        public List<ModelPipe> Pipes { get; set; } = new List<ModelPipe>();
        public List<ModelInline> Inline { get; set; } = new List<ModelInline>();
        /// <summary>
        /// True only when all three lists are empty.
        /// </summary>
        public bool IsEmpty => Equipment.Count + Pipes.Count + Inline.Count == 0;
    }

    /// <summary>Equipment added to an existing drawing; "id" is the ref new
    /// pipes may use.  Package names the equipment type to load; params are
    /// its parameter values.</summary>
    public sealed class ModelEquipment
    {
        public string Id { get; set; }
        public string Package { get; set; }
        public double[] At { get; set; }
        public double Rotation { get; set; }
        /// <summary>
        /// Numeric parameter values, shown in the plan as key=value.
        /// </summary>
        public Dictionary<string, double> Params { get; set; } = new Dictionary<string, double>();
        public string Pid { get; set; }
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>A pipeline added to an existing drawing: a pipe through
    /// its vertices.  "from"/"to" are part handles or "handle:port"; both may
    /// be null.</summary>
    public sealed class ModelPipe
    {
        public string Id { get; set; }
        public string Spec { get; set; }
        public string Size { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        /// <summary>
        /// JSON may set this to null; Preview then treats it as no points.
        /// </summary>
        public List<double[]> Points { get; set; } = new List<double[]>();
        public string LineNumber { get; set; }
        public string Pid { get; set; }
        public Dictionary<string, string> GroupProps { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Defaults to true when the JSON omits it.
        /// </summary>
        public bool AutoFlange { get; set; } = true;
    }

    /// <summary>A component inserted on an existing pipe at a point.</summary>
    public sealed class ModelInline
    {
        public string Id { get; set; }
        /// <summary>
        /// Preview also shows "Valve" when JSON sets this to null.
        /// </summary>
        public string Type { get; set; } = "Valve";    // a ComponentClass name
        public string Spec { get; set; }
        public string Size { get; set; }
        public string On { get; set; }                 // host pipe handle
        /// <summary>
        /// Needs at least three values to be planned; Preview warns when it lies more than 1.0 from
        /// an existing host pipe.
        /// </summary>
        public double[] At { get; set; }
        /// <summary>Match predicates for a catalogue part (e.g. facePattern
        /// "FLG", scheduleNumber "160", matchSizes true); empty = type search.</summary>
        public Dictionary<string, string> Match { get; set; } = new Dictionary<string, string>();
        public string Pid { get; set; }
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>A change to an existing part, addressed by tag or handle.
    /// "props" holds property values by name; "moveBy" displaces the whole
    /// part.</summary>
    public sealed class ModelUpdate
    {
        /// <summary>
        /// A "#handle" or a tag, resolved through Find.
        /// </summary>
        public string Ref { get; set; }
        /// <summary>
        /// The first three values are used as dx, dy, dz; fewer is an error in Preview.
        /// </summary>
        public double[] MoveBy { get; set; }
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
    }
}
