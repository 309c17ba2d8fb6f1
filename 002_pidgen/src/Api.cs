/*
 * Dispatches named operations from a Python caller to Plant 3D. Handle parses a JSON argument
 * object and routes the operation name to a private method or a helper class. It serializes the
 * result as {ok, result}, or an error message as {ok: false, error}. P&ID edits take two calls:
 * Preview validates a change set against a fresh read of the drawing, draws a ghost overlay and
 * stores the set under an id in a local folder. apply_changes later loads that file, rejects it if
 * the drawing's fingerprint changed, applies deletes, updates and creates under one write lock,
 * then deletes the file. While an apply runs, a flag in the AppDomain makes Handle refuse every
 * operation except status.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.ProjectManager;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace pidgen;

/// <summary>
/// The API surface called from Python: every operation takes a JSON object and returns a JSON string,
/// so the plugin stays a handful of methods. All exceptions are caught and returned as
/// { ok: false, error } so Python never sees a .NET exception.
/// </summary>
public static class Api
{
    /// <summary>
    /// Returned as version by status, so the caller can see which plugin answered.
    /// </summary>
    public const string Version = "0.6.0";
    /// <summary>
    /// Name of an AppDomain data slot that holds the start time of a running apply as "HH:mm:ss"; a
    /// non-null value means busy. Only ApplyAsOneUndoStep sets and clears it, and Handle reads it.
    /// </summary>
    private const string BusyKey = "pidgen.ApplyInProgress";

    /// <summary>
    /// Shared serializer settings for replies and stored change sets: property names become
    /// camelCase and null properties are dropped, so fields such as storage or autodeskDocs vanish
    /// from the JSON when they are null.
    /// </summary>
    private static readonly JsonSerializerOptions Out = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Folder under the user's local application data where Preview writes one JSON file per change
    /// set, and ApplyChanges reads and then deletes it.
    /// </summary>
    private static readonly string ChangeSetDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pidgen", "changesets");

    /// <summary>Called from Python via (c:pidgen-call "op" "json").</summary>
    public static string Handle(string op, string argsJson)
    {
        // One log per call, named after the operation (for example api-read_drawing), disposed on
        // every path out of Handle.
        using var log = new Log("api-" + op);
        try
        {
            // A blank argument string becomes an empty object, and so does JSON that is not an
            // object, such as an array or a bare number; Str then reports required keys as
            // missing. Malformed JSON throws a JsonException, which lands in the generic catch
            // below.
            var args = string.IsNullOrWhiteSpace(argsJson)
                ? new JsonObject()
                : JsonNode.Parse(argsJson) as JsonObject ?? new JsonObject();
            // Arguments are logged before dispatch, so a failing call can be traced from its
            // input.
            log.Info("args: " + args.ToJsonString(null!), false);
            // status stays callable during an apply, so the caller can poll it while it waits for
            // the busy flag to clear.
            if (op != "status")
            {
                // While a change is still being applied, refuse anything else with a message
                // the agent can act on.
                if (AppDomain.CurrentDomain.GetData(BusyKey) is string since)
                    throw new ApiException($"Plant 3D is still finishing the previous change (started {since}). If Plant 3D is in the background, click into its window once so it can finish, then try again.");
            }
            // Each case returns an object, usually anonymous, that becomes the result field. An
            // unknown name throws ApiException and so becomes an ok=false reply. "apply_changes"
            // and "commit_changes" are two names for the same step, and several cases reject a
            // missing 'changes' inline.
            object reply = op switch
            {
                "status" => Status(),
                "open_drawing" => OpenDrawing(Str(args, "name", required: true)!),
                "open_project" => OpenProject(Str(args, "path", required: true)!),
                "close_drawing" => CloseDrawing(Str(args, "name"), args["save"]?.GetValue<bool>() ?? false),
                "create_project" => ProjectAdmin.CreateProject(Str(args, "name", required: true)!,
                    Str(args, "folder", required: true)!, Str(args, "template", required: true)!,
                    Str(args, "description"), log),
                "list_class_properties" => ProjectAdmin.ListClassProperties(
                    Str(args, "class", required: true)!),
                "xdb_status" => Xdb.Status(),
                "xdb_parse" => Xdb.Parse(Str(args, "path", required: true)!),
                "xdb_write" => Xdb.Write(Str(args, "project", required: true)!,
                    Str(args, "sourceXdb", required: true)!, Str(args, "datasource"),
                    Str(args, "mappingFile", required: true)!, Str(args, "projectPart")),
                "reload_mapped_properties" => Xdb.Reload(Str(args, "class"), Str(args, "drawing"), log),
                "add_class_properties" => ProjectAdmin.AddClassProperties(
                    Str(args, "class", required: true)!, StrList(args, "properties"), log),
                "create_drawing" => CreateDrawing(Str(args, "name", required: true)!, Str(args, "kind"), log),
                "get_conventions" => Conventions.Get(Dlm(), Str(args, "search"), StrList(args, "classes")),
                "read_drawing" => ReadDrawing(Str(args, "drawing")),
                "list_offpage_connectors" => OffPage.List(Dlm()),
                "read_pid_for_3d" => PidTo3d.Read(Str(args, "drawing", required: true)!, log),
                "get_model_conventions" => ModelConventions.Get(Str(args, "spec"), Str(args, "search"), log),
                "describe_equipment" => ModelConventions.DescribeEquipment(Str(args, "name", required: true)!, log),
                "read_model" => ReadModel(Str(args, "drawing")),
                "preview_model_changes" => PreviewModel(args["changes"] ?? throw new ApiException("'changes' is required."),
                    args["zoom"]?.GetValue<bool>() ?? true, log),
                "dev_probe" => Probe.Run(Str(args, "what", required: true)!, args,
                    Core.Application.DocumentManager.MdiActiveDocument!, log),
                "preview_changes" => Preview(args["changes"] ?? throw new ApiException("'changes' is required."),
                    args["zoom"]?.GetValue<bool>() ?? true),
                "check_drawing" => Check(Str(args, "drawing"), args["zoom"]?.GetValue<bool>() ?? true),
                "clear_preview" => new { cleared = Ghosts.Clear(null) },
                "apply_changes" or "commit_changes" => ApplyAsOneUndoStep(Str(args, "changeset_id", required: true)!, log),
                "save_drawing" => Save(Str(args, "drawing")),
                "export_dwg" => Export(Str(args, "folder", required: true)!,
                    Str(args, "drawing"), args["overwrite"]?.GetValue<bool>() ?? false),
                "release_lock" => ReleaseLock(),
                "zoom_extents" => ZoomExtents(Str(args, "drawing")),
                _ => throw new ApiException($"Unknown operation '{op}'."),
            };
            var json = JsonSerializer.Serialize(new { ok = true, result = reply }, Out);
            // Only the logged copy is cut to 4000 characters; the caller always receives the full
            // JSON.
            log.Info("reply: " + (json.Length > 4000 ? json[..4000] + "..." : json), false);
            return json;
        }
        catch (ApiException ex)
        {
            // ApiException messages are written for the caller, so they are returned as they are,
            // without the exception type, and logged as info rather than as an error.
            log.Info("error: " + ex.Message, false);
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message }, Out);
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its details and reported as "op failed: Type:
            // message", for example "read_drawing failed: NullReferenceException: ...".
            log.Error(op + " failed", ex);
            return JsonSerializer.Serialize(new { ok = false, error = $"{op} failed: {ex.GetType().Name}: {ex.Message}" }, Out);
        }
    }

    /// <summary>
    /// Reports the current project, the active drawing and the writer lock without changing
    /// anything; it is the one operation Handle lets through while an apply runs.
    /// </summary>
    private static object Status()
    {
        var project = PlantApplication.CurrentProject;
        var doc = Core.Application.DocumentManager.MdiActiveDocument;
        var pid = project is null ? null : PlantApplication.ProjectPart("PnId");        // null if the project has no P&ID part
        var pip = project is null ? null : PlantApplication.ProjectPart("Piping");
        // A drawing counts as a P&ID when the P&ID part's data-links manager knows its drawing id;
        // -1 means the database is not registered there.
        var isPid = doc is not null && pid is not null &&
                    pid.DataLinksManager.GetDrawingId(doc.Database) != -1;
        // The model test runs only when the drawing is not a P&ID, so the kind below is never
        // both.
        var isModel = !isPid && doc is not null && pip is not null && Model.IsModelDrawing(doc.Database);
        var where = project is null ? null : Storage.Describe(project.ProjectFolderPath);
        // The conditional binds after ||, so holder is null either when no project is open or when
        // the folder is on Desktop Connector; otherwise the writer lock recorded in the project
        // folder is read.
        var holder = project is null || (where?.IsDesktopConnector ?? false) ? null
            : WriterLock.Read(project.ProjectFolderPath);   // who holds the writer lock right now, if anyone
        // otherPlantWindows counts processes named acad and subtracts this one. A writer lock
        // counts as stale once its timestamp is at least WriterLock.StaleAfter old, compared in
        // UTC, although the time itself is returned in local time.
        return new
        {
            version = Version,
            processId = Environment.ProcessId,          // the agent brings this window forward to watch the change
            otherPlantWindows = System.Diagnostics.Process.GetProcessesByName("acad").Length - 1,
            project = project == null ? null : new { name = project.Name, folder = project.ProjectFolderPath },
            // where the project folder lives (null with no project open)
            storage = where,
            activeDrawing = doc == null ? null : new
            {
                name = Path.GetFileName(doc.Name),
                path = doc.Name,
                pid = isPid,
                kind = isPid ? "pid" : isModel ? "model" : "other",
                // The host window title lists only files with an unsaved-changes flag, so this is how the agent
                // learns whether a change it already made is still only in memory.
                unsavedChanges = doc.Database == null ? (bool?)null : Convert.ToInt32(Core.Application.GetSystemVariable("DBMOD")) != 0,
                // Set when the project lives on the connected drive: the state of the open file there.
                autodeskDocs = where?.IsDesktopConnector == true ? Storage.DescribeFile(doc.Name) : null,
            },
            documents = Core.Application.DocumentManager.Cast<Document>().Select(d => Path.GetFileName(d.Name)).ToList(),
            pidDrawings = pid?.GetPnPDrawingFiles().Select(d => d.Name).ToList(),
            modelDrawings = pip?.GetPnPDrawingFiles().Select(d => d.Name).ToList(),
            writer = holder == null ? null : new
            {
                user = holder.User, machine = holder.Machine, at = holder.At.ToLocalTime(),
                isMe = holder.IsMe, stale = DateTime.UtcNow - holder.At >= WriterLock.StaleAfter,
            },
        };
    }

    /// <summary>
    /// Accepts either a project folder or the path of its Project.xml, and refuses to switch while
    /// any drawing is open.
    /// </summary>
    private static object OpenProject(string path)
    {
        if (Directory.Exists(path)) path = Path.Combine(path, "Project.xml");
        if (!File.Exists(path)) throw new ApiException("Project file not found: " + path);
        // Every open document blocks the switch, whatever project it belongs to.
        var open = Core.Application.DocumentManager.Cast<Document>().Select(d => Path.GetFileName(d.Name)).ToList();
        if (open.Count > 0)
            // Saving or discarding unknown files is not the plugin's call to make.
            throw new ApiException("Close the open drawings first (" + string.Join(", ", open) +
                                   "); Plant 3D switches projects only with no drawing open.");
        // Re-opening the current project is a no-op.
        var current = PlantApplication.CurrentProject;
        // The comparison ignores letter case on the full file name, so a path that differs only in
        // case counts as the current project and nothing is reopened.
        if (current is not null && string.Equals(current.FileName, path, StringComparison.OrdinalIgnoreCase))
            return new { project = current.Name, folder = current.ProjectFolderPath, reopened = true };
        Ghosts.Clear(null);                             // the ghosts belong to the project being left
        Autodesk.ProcessPower.ProjectManagerUI.Commands.OpenProjectFileNoPrompt(path);   // NoPrompt: never blocks on a dialog
        // The switch is confirmed by reading CurrentProject back. If the open call did not take
        // effect, for instance because a dialog is waiting, the error names whichever project is
        // still open.
        var opened = PlantApplication.CurrentProject;
        if (opened is null || !string.Equals(opened.FileName, path, StringComparison.OrdinalIgnoreCase))
            throw new ApiException($"Plant 3D did not switch to {path}; it still has " +
                                   $"{opened?.Name ?? "no project"} open. Check Plant 3D for a dialog.");
        // The reply also describes where the newly opened project folder is stored.
        return new { project = opened.Name, folder = opened.ProjectFolderPath, where = Storage.Describe(opened.ProjectFolderPath) };
    }

    /// <summary>
    /// Close a drawing without saving by default. Never saves unless save=true, and says what
    /// else was open afterwards so the agent can work out which drawing is now front.
    /// </summary>
    private static object CloseDrawing(string? name, bool save)
    {
        // Snapshot of the open documents, taken before closing, used only for the name lookup.
        var all = Core.Application.DocumentManager.Cast<Document>().ToList();
        // Without a name the active document is chosen. With one, names are compared without
        // extension, ignoring case and trailing '?', so "AI-DEMO-001" matches "ai-demo-001.dwg".
        var doc = string.IsNullOrWhiteSpace(name)
            ? Core.Application.DocumentManager.MdiActiveDocument
            : all.FirstOrDefault(d => Same(Path.GetFileNameWithoutExtension(d.Name), Path.GetFileNameWithoutExtension(name!)));
        if (doc is null) throw new ApiException(string.IsNullOrWhiteSpace(name) ? "No drawing is open." : $"{name} is not open.");
        var closed = Path.GetFileName(doc.Name);
        // Ghosts are cleared while the document still exists.
        Ghosts.Clear(null);
        // CloseAndSave writes back to the drawing's own path; the other branch drops unsaved
        // edits.
        if (save) doc.CloseAndSave(doc.Name);
        else doc.CloseAndDiscard();
        // The open list is read after closing, so it no longer contains the closed drawing.
        return new
        {
            closed, saved = save,
            open = Core.Application.DocumentManager.Cast<Document>().Select(d => Path.GetFileName(d.Name)).ToList(),
        };
    }

    /// <summary>
    /// Only a writer lock kept in an ordinary project folder can be released here. For a Desktop
    /// Connector project the reply explains why, with released=false.
    /// </summary>
    private static object ReleaseLock()
    {
        var folder = ProjectFolder();
        if (Storage.Describe(folder).IsDesktopConnector)
            return new
            {
                released = false,
                explain = "This project is in Autodesk Docs: the writer lock is the Docs file lock, " +
                          "which Plant 3D releases when the drawing is closed. Nothing to release here.",
            };
        // Returns whatever WriterLock.Release reports.
        return new { released = WriterLock.Release(folder) };
    }

    /// <summary>The file to open for a drawing row: Plant often records a stale path after a project folder move.</summary>
    internal static string DrawingPath(Project prj, PnPProjectDrawing d)
    {
        // Candidates are tried in order: the path recorded for the row, then the project drawing
        // folder plus the row's subfolder and name, then the drawing folder plus the name alone.
        var candidates = new List<string>() { d.AbsoluteFileName };
        // Path.Combine can throw, for example on invalid path characters; a candidate that throws
        // is simply not added.
        try { candidates.Add(Path.Combine(prj.ProjectDwgDirectory, d.Folder ?? "", d.Name)); } catch { }
        try { candidates.Add(Path.Combine(prj.ProjectDwgDirectory, d.Name)); } catch { }
        // The first candidate that exists on disk wins. If none exists, the recorded path is
        // returned unchanged.
        return candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c) && File.Exists(c)) ?? d.AbsoluteFileName;
    }

    /// <summary>
    /// Finds a drawing of the current project by name in either the P&amp;ID or the Piping part,
    /// then activates it if it is open or opens it otherwise.
    /// </summary>
    private static object OpenDrawing(string name)
    {
        if (PlantApplication.CurrentProject is null)
            throw new ApiException("No Plant 3D project is open.");
        string? path = null;
        string? kind = null;
        var drawings = new List<string>();
        // The P&ID part is searched before the Piping part, so a name found in both opens the
        // P&ID. The drawings of every part are still collected for the error message.
        foreach (var (part, label) in new[] { ("PnId", "pid"), ("Piping", "model") })
        {
            var p = PlantApplication.ProjectPart(part);
            if (p is null) continue;
            var files = p.GetPnPDrawingFiles();
            drawings.AddRange(files.Select(d => d.Name));
            var found = files.FirstOrDefault(d =>
                Same(Path.GetFileNameWithoutExtension(d.Name), Path.GetFileNameWithoutExtension(name)));
            // The path-is-null test keeps the first match and ignores later ones.
            if (found is not null && path is null)
            {
                path = DrawingPath(p, found);
                kind = label;
            }
        }
        if (path is null)
            throw new ApiException($"No drawing named '{name}' in the project. " +
                                   $"Drawings: {string.Join(", ", drawings)}.");
        // Ghosts belong to the drawing being left, so they are removed before switching.
        Ghosts.Clear(null);
        // Activate the drawing if it is already open, otherwise open it.
        var doc = Core.Application.DocumentManager.Cast<Document>()
                  .FirstOrDefault(d => string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase));
        // An already open drawing is matched by full path, ignoring case, and only made active.
        // Otherwise it is opened, with false for the read-only flag.
        if (doc != null) Core.Application.DocumentManager.MdiActiveDocument = doc;
        else Core.Application.DocumentManager.Open(path, false);
        // kind tells the caller which tools apply to the drawing: "pid" or "model".
        return new { drawing = Path.GetFileName(path), path, kind };
    }

    /// <summary>
    /// Create a new empty drawing in the current project and open it (kind = "pid" | "model").
    /// The drawing is created and registered by <see cref="NewDrawingCommand.Create"/>.
    /// </summary>
    private static object CreateDrawing(string name, string? kind, Log log)
    {
        // Ghosts are cleared first, because the new drawing becomes the active document.
        Ghosts.Clear(null);
        // "model" or "3d", in any letter case, selects the Piping part; any other value, including
        // none, makes a P&ID.
        var isModel = string.Equals(kind, "model", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(kind, "3d", StringComparison.OrdinalIgnoreCase);
        // Create returns the new file's path. The steps it logged come back to the caller as
        // steps.
        var added = NewDrawingCommand.Create(name, log, isModel ? "Piping" : "PnId");
        var active = Core.Application.DocumentManager.MdiActiveDocument;
        // For a model drawing the note reports whether the now active document is recognized as a
        // model drawing of the project.
        var note = isModel
            ? (active != null && Model.IsModelDrawing(active.Database)
                ? "The new 3D model drawing is open, saved and empty."
                : "The drawing was created but Plant 3D does not report it as a model drawing of the project.")
            : "The new drawing is open, saved and empty.";
        return new
        {
            drawing = Path.GetFileName(added),
            path = added,
            kind = isModel ? "model" : "pid",
            note,
            steps = log.Notes,
        };
    }

    /// <summary>Read the P&ID open in Plant 3D: equipment with their nozzles, instruments, lines with specs, and how line ends connect.</summary>
    private static object ReadDrawing(string? expected)
    {
        // ActivePid throws unless the active document is a registered P&ID and, when a name is
        // expected, matches that name.
        var (doc, dlm) = ActivePid(expected);
        // The document lock is held only for the read and released before the result is
        // serialized.
        using (doc.LockDocument())
            return Reader.Read(doc.Database, Path.GetFileName(doc.Name), dlm);
    }

    /// <summary>
    /// The active 3D model drawing with its parts.
    /// </summary>
    private static object ReadModel(string? expected)
    {
        // A model drawing is not a P&ID, so it is looked up through ActiveModel rather than ActivePid.
        var (doc, dlm) = ActiveModel(expected);
        // Same pattern as ReadDrawing, with the Piping part's data-links manager.
        using (doc.LockDocument())
            return ModelReader.Read(doc.Database, Path.GetFileName(doc.Name), dlm);
    }

    /// <summary>Preview a change set for the active 3D model drawing.</summary>
    private static object PreviewModel(JsonNode changes, bool zoom, Log log)
    {
        // The expected name comes from the change set's drawing property, so a model preview fails
        // when another drawing is active; without that property the name check is skipped.
        var (doc, dlm) = ActiveModel((changes as JsonObject)?["drawing"]?.GetValue<string>());
        // Validation, the overlay and storage of the model change set happen in
        // ModelChanges.Preview, which uses the same folder and serializer options as P&ID change
        // sets.
        return ModelChanges.Preview(doc, dlm, changes, zoom, ChangeSetDir, Out, log);
    }

    /// <summary>Look up the active document, either a P&ID or a 3D model of the open project.</summary>
    private static (Document doc, string kind) ActiveAny(string? expected)
    {
        // Used by save, export and zoom, which work on both P&IDs and model drawings.
        var doc = Core.Application.DocumentManager.MdiActiveDocument
                  ?? throw new ApiException("No drawing is open in Plant 3D.");
        var name = Path.GetFileName(doc.Name);
        if (!string.IsNullOrWhiteSpace(expected) &&
            !Same(Path.GetFileNameWithoutExtension(expected), Path.GetFileNameWithoutExtension(name)))
            throw new ApiException($"The active drawing is {name}, not {expected}. Call open_drawing first.");
        // Model.Kind classifies the database and "other" is rejected. The kind returned is what
        // ZoomExtents compares with "model".
        var kind = Model.Kind(doc.Database);
        if (kind == "other") throw new ApiException(name + " is neither a P&ID nor a 3D model of the open project.");
        return (doc, kind);
    }

    /// <summary>Look up the project's active 3D model drawing, with a clear error if it is not one.</summary>
    private static (Document doc, DataLinksManager dlm) ActiveModel(string? expected)
    {
        // Model.Dlm is fetched first, so a missing project fails before any document check.
        var dlm = Model.Dlm();
        var doc = Core.Application.DocumentManager.MdiActiveDocument
                  ?? throw new ApiException("No drawing is open in Plant 3D.");
        var name = Path.GetFileName(doc.Name);
        if (!string.IsNullOrWhiteSpace(expected) &&
            !Same(Path.GetFileNameWithoutExtension(expected), Path.GetFileNameWithoutExtension(name)))
            throw new ApiException($"The active drawing is {name}, not {expected}. Call open_drawing first.");
        // Registration in this manager is what makes a drawing a model drawing; a P&ID gets a hint
        // pointing to read_drawing.
        if (dlm.GetDrawingId(doc.Database) == -1)
            throw new ApiException($"{name} is not a 3D model drawing of the open project" +
                                   (Model.IsPnIdDrawing(doc.Database) ? " (it is a P&ID; use read_drawing)." : "."));
        return (doc, dlm);
    }

    /// <summary>
    /// Checks a row id used in linkTo. It adds an error if no off-page connector has that row and a
    /// warning if the target is already linked elsewhere, and returns a phrase for the plan either
    /// way.
    /// </summary>
    private static string DescribeConnector(int row, List<string> errors, List<string> warnings)
    {
        var dlm = Dlm();
        if (!OffPage.IsConnector(dlm, row))
        {
            errors.Add($"linkTo {row}: no off-page connector has this row id (see list_offpage_connectors).");
            // With an unknown row the phrase is just "row 17", so the plan line is still written
            // and validation continues.
            return $"row {row}";
        }
        var info = OffPage.Describe(dlm, row);
        if (info.Linked)
            warnings.Add($"Connector {info.Handle} in {info.Drawing} is already linked to " +
                         $"{info.LinkedTo?.Handle} in {info.LinkedTo?.Drawing}; that link will be replaced.");
        return "connector " + info.Handle + " in " + info.Drawing + (info.Description != null ? " (" + info.Description + ")" : "");
    }

    /// <summary>Validate a change set and show it in Plant 3D as a temporary ghost overlay. Nothing in the drawing is changed; errors are reported.</summary>
    private static object Preview(JsonNode changesNode, bool zoom)
    {
        // Works only on the in-memory change set and the overlay. No drawing object is written,
        // and a change set file is stored only when validation finds no errors.
        ChangeSet? parsed;
        try
        {
            // Layout.JsonOptions sets how the change set's properties are read here and again in
            // ApplyChanges.
            parsed = changesNode.Deserialize<ChangeSet>(Layout.JsonOptions);
        }
        catch (JsonException ex)
        {
            // Only JSON shape errors are turned into a caller message; other failures reach
            // Handle's generic catch.
            throw new ApiException("The change set is not valid JSON for the expected format: " + ex.Message);
        }
        // A JSON null for changes deserializes to null and is reported as empty.
        var changes = parsed ?? throw new ApiException("'changes' is empty.");
        if (string.IsNullOrWhiteSpace(changes.Drawing))
            throw new ApiException("'changes.drawing' is required (the drawing file name, e.g. AI-DEMO-001.dwg).");
        // A change set without a create section gets an empty one, so the checks below need no
        // null tests.
        changes.Create ??= new Layout();
        // Unlike most calls the drawing name is required here, so every stored change set is bound
        // to the drawing it was planned for.
        var (doc, dlm) = ActivePid(changes.Drawing);
        Reader.DrawingInfo model;
        // This snapshot is what every reference is resolved against, and its fingerprint is what
        // apply compares with.
        using (doc.LockDocument())
            model = Reader.Read(doc.Database, Path.GetFileName(doc.Name), dlm);
        var styles = Conventions.StyleKinds();          // name → "line" | "symbol" | "offpage" | "label"
        var plan = new List<string>();
        var errors = new List<string>();
        var warnings = new List<string>();
        // Ids of new items and new lines share one set, so an id may occur once in the whole
        // change set, ignoring case.
        var newIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Turns a reference into a plan phrase, or null if nothing matches. A key starting with
        // "#" is a handle, looked up among items first and then lines; any other key is a tag
        // compared with Same. Two or more tag matches add an error listing their handles but still
        // return the key, so the caller gets that error and no second "nothing matches".
        string? Resolve(string? key)
        {
            if (key == null) return null;
            if (key.StartsWith("#"))                    // a drawing handle like "#4FA"
            {
                var item = model.Items.FirstOrDefault(x => x.Handle.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (item != null) return (string.IsNullOrEmpty(item.Tag) ? item.Class : item.Tag) + " (" + key + ")";
                var pipe = model.Lines.FirstOrDefault(x => x.Handle.Equals(key, StringComparison.OrdinalIgnoreCase));
                return pipe == null ? null : $"line {pipe.Tag} ({key})";
            }
            var matches = model.Items.Where(x => Same(x.Tag, key)).ToList();
            var lmatches = model.Lines.Where(x => Same(x.Tag, key)).ToList();
            var count = matches.Count + lmatches.Count;
            if (count > 1)
            {
                errors.Add($"'{key}' matches {count} objects ({string.Join(", ", matches.Select(x => x.Handle).Concat(lmatches.Select(x => x.Handle)))}); use a #handle.");
                return key;
            }
            if (count != 1) return null;
            // Exactly one match: a line when no item matched, otherwise the item.
            if (matches.Count != 1) return "line " + lmatches[0].Tag;
            return matches[0].Tag + " (" + matches[0].Class + ")";
        }
        // Validates one new item against the shared id set and the style table, and adds its plan
        // line even when errors were found, so the returned plan shows everything requested.
        // styleKind is the kind its style must have: "symbol" by default, "offpage" for
        // connectors.
        void CheckItem(Item it, string kind, string styleKind = "symbol")
        {
            if (String.IsNullOrWhiteSpace(it.Id))
                errors.Add(kind + ": every item needs an 'id'.");
            else if (!newIds.Add(it.Id!))
                errors.Add(kind + " " + it.Id + ": duplicate id.");
            // A missing style is looked up as the empty string, so it is reported as unknown.
            if (!styles.TryGetValue(it.Style ?? "", out var st))
                errors.Add($"{kind} {it.Id}: unknown style '{it.Style}'. Use get_conventions to find style names.");
            else if (st != styleKind)
                errors.Add($"{kind} {it.Id}: '{it.Style}' is a {st} style, not {(styleKind == "offpage" ? "an off-page connector" : "a symbol")} style.");
            // A label is optional, but when given it must name a style whose kind is "label".
            if (it.Label != null && (!styles.TryGetValue(it.Label, out var ls) || ls != "label"))
                errors.Add($"{kind} {it.Id}: unknown label style '{it.Label}'.");
            var props = it.Props.Count == 0 ? "" : " with " + string.Join(", ", it.Props.Select(p => p.Key + " = " + p.Value));
            plan.Add($"Add {kind} {it.Id} ({it.Style}) at " +
                     $"({it.X}, {it.Y}){props}{(it.Label != null ? ", labelled" : "")}.");
        }
        // Deletes are validated first, then updates, then creates, the same order in which
        // ApplyChanges carries them out.
        foreach (var key in changes.Delete)
        {
            var what = Resolve(key);
            if (what == null) { errors.Add($"delete: nothing in the drawing matches '{key}'."); continue; }
            plan.Add("Delete " + what + ".");
            // When the deleted key is a line, valves and inline items whose Lines list holds its
            // handle are named in a warning.
            var pipe = Ghosts.FindLine(model, key);
            var orphans = pipe == null ? new List<string>() : model.Items
                .Where(i => (i.Kind is "valve" or "inline") && i.Lines.Contains(pipe.Handle))
                .Select(i => string.IsNullOrEmpty(i.Tag) ? i.Class + " " + i.Handle : i.Tag!)
                .ToList();
            if (orphans.Count > 0) warnings.Add(
                $"Deleting {what} also removes what sits on it: {string.Join(", ", orphans)}.");
        }
        foreach (var u in changes.Update)
        {
            var what = Resolve(u.Ref);
            if (what == null) { errors.Add($"update: nothing in the drawing matches '{u.Ref}'."); continue; }
            // Each part of an update adds its own plan line, so an update with both props and a
            // move produces two lines.
            if (u.Props.Count > 0) plan.Add($"Set {what}: " + string.Join(", ", u.Props.Select(p => p.Key + " = " + p.Value)) + ".");
            if (u.GroupProps.Count > 0) plan.Add($"Set line group of {what}: " + string.Join(", ", u.GroupProps.Select(p => p.Key + " = " + p.Value)) + ".");
            if (u.MoveTo != null) plan.Add($"Move {what} to ({u.MoveTo[0]}, {u.MoveTo[1]}).");
            if (u.Unlink) plan.Add("Unlink off-page connector " + what + " from its connector in another drawing.");
            // linkTo holds a row id, not a handle, and is checked by DescribeConnector.
            if (u.LinkTo != null) plan.Add($"Link off-page connector {what} to {DescribeConnector(u.LinkTo.Value, errors, warnings)}.");
        }
        var create = changes.Create!;
        // Equipment, instruments and off-page connectors are checked before lines, so their ids
        // are already in newIds when a line end refers to them.
        create.Equipment.ForEach(i => CheckItem(i, "equipment"));
        create.Instruments.ForEach(i => CheckItem(i, "instrument"));
        create.Offpage.ForEach(i => CheckItem(i, "off-page connector", "offpage"));
        foreach (var i in create.Offpage.Where(i => i.LinkTo != null))
            plan.Add($"Link off-page connector {i.Id} to {DescribeConnector(i.LinkTo!.Value, errors, warnings)}.");
        // Extents are [minX, minY, maxX, maxY], widened by 0.05 on every side. With extents [10,
        // 10, 20, 15], a new item at (20.04, 12) gets the overlap warning and one at (20.06, 12)
        // does not.
        foreach (var it in create.Equipment.Concat(create.Instruments))
        {
            var dup = model.Items.FirstOrDefault(m =>
                (m.Kind == "equipment" || m.Kind == "instrument") && m.Extents != null &&
                it.X >= m.Extents[0] - 0.05 && it.X <= m.Extents[2] + 0.05 &&
                it.Y >= m.Extents[1] - 0.05 && it.Y <= m.Extents[3] + 0.05);
            if (dup != null)
                warnings.Add($"{it.Id} at ({it.X}, {it.Y}) lands on existing {(String.IsNullOrEmpty(dup.Tag) ? dup.Class : dup.Tag)} ({dup.Handle}). Is this change already in the drawing?");
        }
        foreach (var l in create.Lines)
        {
            // what a line end connects to: a new item, an existing one, a tee on an existing line or nothing
            string End(string? key, string role, double[]? pt)
            {
                if (key == null)
                {
                    // A missing end point, or one shorter than two values, skips the tee test and
                    // gives "open end".
                    var tee = pt == null || pt.Length < 2 ? null : model.Lines.FirstOrDefault(ml =>
                        DistanceToLines(pt[0], pt[1], new Reader.DrawingInfo { Lines = new List<Reader.LineInfo> { ml } }, new List<Line>()) < 0.01);
                    return tee == null ? "open end" : $"a tee on line {tee.Tag} ({tee.Handle})";
                }
                if (newIds.Contains(key)) return "new " + key;
                var what = Resolve(key);
                if (what == null)
                    errors.Add($"line {l.Id}: '{role}' {key} is neither a new id nor an item in the drawing.");
                return what ?? key;
            }
            if (String.IsNullOrWhiteSpace(l.Id)) errors.Add("line: every line needs an 'id'.");
            else if (!newIds.Add(l.Id!)) errors.Add($"line {l.Id}: duplicate id.");
            // Line styles must be of kind "line"; a missing style counts as unknown.
            if (!styles.TryGetValue(l.Style ?? "", out var ls) || ls != "line")
                errors.Add($"line {l.Id}: unknown line style '{l.Style}'.");
            // Fewer than two points, or any point without both x and y, is an error;
            // DistanceToLines leaves such lines out.
            if (l.Points.Count < 2 || l.Points.Any(p => p == null || p.Length < 2))
                errors.Add($"line {l.Id}: needs at least two [x, y] points.");
            // Props and group props appear together in the plan line.
            var props = l.Props.Concat(l.GroupProps).Select(p => p.Key + " = " + p.Value).ToList();
            // Only the first and last points are tested for tees or item connections.
            plan.Add($"Add line {l.Id} ({l.Style}) from {End(l.From, "from", l.Points.FirstOrDefault())} " +
                     $"to {End(l.To, "to", l.Points.LastOrDefault())}" +
                     $"{(props.Count > 0 ? " with " + string.Join(", ", props) : "")}{(l.Label != null ? ", labelled" : "")}.");
        }
        foreach (var it in create.Inline)
        {
            // Inline items need symbol styles and share the id checks.
            CheckItem(it, "inline item", "symbol");
            // Distance is measured to existing lines and to lines created in this same change set.
            var distance = DistanceToLines(it.X, it.Y, model, create.Lines);
            // Farther than 0.05 gives a warning, not an error. With no line segments at all, the
            // distance stays double.MaxValue and the warning fires.
            if (distance > 0.05)
                warnings.Add($"inline item {it.Id} at ({it.X}, {it.Y}) is {distance:0.##} from the nearest line; it will not be inserted into a pipe.");
        }
        // A set whose sections are all empty adds no plan line, and that is reported as an error.
        if (plan.Count == 0)
            errors.Add("The change set is empty.");
        // Any error stops here: the overlay is cleared and no change set file is written, so an
        // invalid set never gets an id to apply.
        if (errors.Count > 0)
        {
            Ghosts.Clear(doc);                          // a preview must never leave a ghost behind
            return new
            {
                valid = false,
                drawing = model.Drawing,
                errors,
                warnings,
                plan,
                note = "Fix the errors and preview again. Nothing was changed.",
            };
        }
        var ghostCount = 0;
        string? overlayError = null;
        try
        {
            GhostSketch sketch;
            // The ghost geometry is built from the database under a lock, and Show runs after the
            // lock is released.
            using (doc.LockDocument())
                sketch = Ghosts.ForChangeSet(doc.Database, changes, model);
            Ghosts.Show(doc, sketch);
            // Ghosts.Count is read after Show. When it is zero, shownInPlant3d carries
            // overlayError instead, which is null and so omitted if nothing failed.
            ghostCount = Ghosts.Count;
            // The zoom covers the drawing content plus the ghost bounds.
            if (zoom) ZoomTo(doc, sketch.Bounds);
        }
        catch (Exception ex)
        {
            // the overlay must never fail the preview: the plan itself is still valid
            overlayError = "The preview overlay could not be drawn: " + ex.Message;
        }
        // Stored for the apply step. The agent applies by id rather than re-sending its own
        // plan, so what was previewed cannot drift from what runs.
        Directory.CreateDirectory(ChangeSetDir);
        // The id is the local time plus six hex digits of a new GUID, for example "143025-3f9a1c",
        // and it also names the file, 143025-3f9a1c.json.
        var id = DateTime.Now.ToString("HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        // The record keeps the fingerprint from this read and the change set as a JSON string, so
        // ApplyChanges can refuse the set if the drawing changed in between.
        File.WriteAllText(Path.Combine(ChangeSetDir, id + ".json"), JsonSerializer.Serialize(new Stored
        {
            Id = id,
            Drawing = model.Drawing,
            Fingerprint = model.Fingerprint,
            Plan = plan,
            Changes = JsonSerializer.Serialize(changes, Out),
        }, Out));
        // The reply carries the id apply_changes needs; warnings do not prevent an apply.
        return new
        {
            changesetId = id,
            drawing = model.Drawing,
            plan,
            warnings,
            shownInPlant3d = ghostCount > 0
                ? "Shown in Plant 3D as a temporary overlay (not part of the drawing): cyan = added, red = removed, orange = changed. Line ends still snap to ports on apply."
                : overlayError,
            plantProcessId = Environment.ProcessId,
            note = "Nothing has been changed yet. Show this plan to the user and call apply_changes only after they explicitly approve it.",
        };
    }

    /// <summary>Read-only check of the active P&ID; each issue is marked in the drawing with a temporary overlay.</summary>
    private static object Check(string? expected, bool zoom)
    {
        // Reads the same snapshot as Preview; Checker.Run finds the issues in it.
        var (doc, dlm) = ActivePid(expected);
        Reader.DrawingInfo model;
        using (doc.LockDocument())
            model = Reader.Read(doc.Database, Path.GetFileName(doc.Name), dlm);
        var issues = Checker.Run(model);
        // Existing ghosts from a preview or an earlier check are cleared whether or not issues are
        // found, so a clean check leaves no marks.
        Ghosts.Clear(doc);
        if (issues.Count > 0)
        {
            // The marker sketch is built from the database so each mark sits on its issue.
            var sketch = Checker.Markers(doc.Database, issues);
            Ghosts.Show(doc, sketch);
            if (zoom) ZoomTo(doc, sketch.Bounds);
        }
        // Counts cover the severities "error", "warning" and "info"; any other severity appears
        // only in the issues list.
        return new
        {
            drawing = model.Drawing,
            summary = new
            {
                errors = issues.Count(i => i.Severity == "error"),
                warnings = issues.Count(i => i.Severity == "warning"),
                info = issues.Count(i => i.Severity == "info"),
                items = model.Items.Count,
                lines = model.Lines.Count,
            },
            issues,
            shownInPlant3d = issues.Count > 0
                ? "Each issue is circled in magenta in Plant 3D with its number. clear_preview removes the marks."
                : null,
            plantProcessId = Environment.ProcessId,
            note = "Read-only check; nothing was changed. Fixes go through preview_changes as usual.",
        };
    }

    /// <summary>Apply a previewed change set under one named document lock, so the user can undo it as a whole.</summary>
    private static object ApplyAsOneUndoStep(string id, Log log)
    {
        // The active document is locked. ApplyChanges then checks it against the drawing name
        // stored with the change set.
        var doc = Core.Application.DocumentManager.MdiActiveDocument
                  ?? throw new ApiException("No drawing is open in Plant 3D.");
        // Preview ghosts are removed before the real objects are drawn.
        Ghosts.Clear(doc);
        // The busy flag is set before the lock is taken and cleared in finally, so Handle refuses
        // other operations for the whole apply, even when it throws.
        AppDomain.CurrentDomain.SetData(BusyKey, DateTime.Now.ToString("HH:mm:ss"));
        try
        {
            // A write lock with PIDGEN as both global and local command name groups the edits made
            // inside it; false asks for no prompt if the lock cannot be had.
            using (doc.LockDocument(DocumentLockMode.Write, "PIDGEN", "PIDGEN", false))
                return ApplyChanges(id, log);
        }
        finally
        {
            AppDomain.CurrentDomain.SetData(BusyKey, null);
        }
    }

    private static object ApplyChanges(string id, Log log)
    {
        // Path.GetFileName strips any folder part from the id, so the lookup stays inside
        // ChangeSetDir. A missing file, whether already applied or never previewed, asks for a new
        // preview.
        var file = Path.Combine(ChangeSetDir, Path.GetFileName(id) + ".json");
        if (!File.Exists(file))
            throw new ApiException("No pending change set '" + id + "'. Preview the changes again.");
        var text = File.ReadAllText(file);
        // Model change sets carry kind "model" at the top level and go to ModelChanges; anything
        // else is read as a P&ID Stored record.
        if (JsonNode.Parse(text)?["kind"]?.GetValue<string>() == "model")
        {
            var modelStored = JsonSerializer.Deserialize<ModelChanges.Stored>(text, Layout.JsonOptions)!;
            var (modelDoc, modelDlm) = ActiveModel(modelStored.Drawing);
            // Writer access is taken before any edit; if that throws, the change set file stays in
            // place.
            AcquireWriter(modelDoc);
            EnsureModelTab(log);
            var result = ModelChanges.Apply(modelDoc, modelDlm, modelStored, log);
            // The file is deleted only after Apply returns, so a successful id cannot be applied
            // twice.
            File.Delete(file);
            return result;
        }
        var stored = JsonSerializer.Deserialize<Stored>(text, Layout.JsonOptions)!;
        // The change set was stored as a string inside the record, so it is deserialized in a
        // second step.
        var changes = JsonSerializer.Deserialize<ChangeSet>(stored.Changes, Layout.JsonOptions)!;
        var (doc, dlm) = ActivePid(stored.Drawing);
        var db = doc.Database;
        Reader.DrawingInfo model;
        // A fresh read is needed only for its fingerprint.
        using (doc.LockDocument())
            model = Reader.Read(db, Path.GetFileName(doc.Name), dlm);
        // A different fingerprint, from a user edit or another apply, rejects the set before
        // writer access is taken or anything is changed.
        if (model.Fingerprint != stored.Fingerprint)
            throw new ApiException("The drawing has changed since this change set was previewed. Read the drawing and preview again.");
        AcquireWriter(doc);
        // Switches to the Model tab, if needed, before anything is drawn.
        EnsureModelTab(log);
        // Drawer collects the map from change set ids to created object ids that the reply is
        // built from.
        var drawer = new Drawer(db, dlm, log);
        using (doc.LockDocument())
        {
            // The order follows the plan: deletes, then updates, then creates.
            foreach (var key in changes.Delete) drawer.Delete(key);
            foreach (var u in changes.Update) drawer.Apply(u);
            drawer.Create(changes.Create ?? new Layout());
        }
        // The file is deleted even when some steps logged errors, so a partial apply has to be
        // previewed again.
        File.Delete(file);
        var created = new List<object>();
        // A read-only pass over the created objects builds the reply.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var (newId, objectId) in drawer.Ids)
            {
                // Objects that were erased again during the apply are left out.
                if (objectId.IsErased) continue;
                var obj = tr.GetObject(objectId, OpenMode.ForRead);
                // Assets report handle, tag, extents and ports rounded to three decimals, and line
                // segments only handle and tag; other object types are left out.
                if (obj is Asset asset)
                {
                    var ext = asset.GeometricExtents;
                    created.Add(new
                    {
                        id = newId,
                        handle = "#" + asset.Handle,
                        tag = asset.TagValue,
                        extents = new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y }.Select(v => Math.Round(v, 3)),
                        ports = asset.AttachmentPoints.Cast<Point3d>().Select(p => new[] { Math.Round(p.X, 3), Math.Round(p.Y, 3) }),
                    });
                }
                else if (obj is LineSegment segment)
                {
                    created.Add(new { id = newId, handle = "#" + segment.Handle, tag = segment.TagValue });
                }
            }
            // The transaction is committed although it only reads.
            tr.Commit();
        }
        // created holds anonymous objects typed as object, so their tags are read back by
        // reflection.
        var tags = created.Select(x => (string)x.GetType().GetProperty("tag")!.GetValue(x)!)
                          .Where(t => !string.IsNullOrEmpty(t)).ToList();
        // a single trailing '?' is how Plant 3D marks a tag that already exists elsewhere in the project
        var dupes = tags.Where(t => t.EndsWith("?") && !t[..^1].Contains('?') && !t[..^1].EndsWith("-") && t.Length > 1).ToList();
        // A tag is a duplicate only with exactly one trailing '?' and no '-' before it. "P-101?"
        // is a duplicate, while "P-?", "??" and "P-?01" are all unfilled.
        var unfilled = tags.Where(t => !dupes.Contains(t) && t.Contains('?')).ToList();
        // A copy, so the notes added below do not change the log's own list.
        var notes = log.Notes.ToList();
        if (dupes.Count > 0)
            notes.Add("Plant 3D marks these tags as duplicates in the project (the same tag exists elsewhere): " + string.Join(", ", dupes) + ".");
        if (unfilled.Count > 0)
            notes.Add("These tags have empty fields (shown as ?): " + string.Join(", ", unfilled) + ". Set the fields named in the tag format if they should be tagged.");
        // saved is always false: the drawing stays unsaved until save_drawing is called.
        return new
        {
            plan = stored.Plan,
            created,
            errors = log.ErrorMessages,
            notes,
            saved = false,
            note = log.Errors > 0
                ? "Some steps failed (see errors); the rest were applied. Not saved. The user can undo the whole change with U (Ctrl+Z) in Plant 3D, then preview a corrected change set."
                : "Not saved yet. The user can review it in Plant 3D and undo the whole change with U (Ctrl+Z). Call save_drawing once they are happy.",
        };
    }

    /// <summary>
    /// Saves the active P&amp;ID or model drawing after securing writer access.
    /// </summary>
    private static object Save(string? expected)
    {
        var doc = ActiveAny(expected).doc;
        // Writer access comes first, and a refusal throws before the file is written.
        var where = AcquireWriter(doc);
        ((dynamic)doc.GetAcadDocument()).Save();
        // The note gains a line about the upload when the project is on Desktop Connector.
        var note = "Saved. Plant 3D has updated the project database (Data Manager, reports).";
        if (where.IsDesktopConnector)
            note += " Desktop Connector uploads the new version to Autodesk Docs in the background; colleagues see it once the upload finishes.";
        return new
        {
            drawing = Path.GetFileName(doc.Name),
            path = doc.Name,
            vaultFile = where.IsDesktopConnector ? Storage.DescribeFile(doc.Name) : null,
            note,
        };
    }

    /// <summary>Make sure this machine may write: the Docs file lock for a connected project, the writer lock otherwise.</summary>
    private static Storage.Info AcquireWriter(Document doc)
    {
        var folder = ProjectFolder();
        var where = Storage.Describe(folder);
        // On Desktop Connector the open file is made writable instead of taking the writer lock;
        // the two are never both taken.
        if (where.IsDesktopConnector)
        {
            Storage.EnsureWritable(doc.Name);
            return where;
        }
        // For an ordinary folder the project's writer lock is acquired.
        WriterLock.Acquire(folder);
        return where;
    }

    private static object Export(string folder, string? expected, bool overwrite)
    {
        // Copies the saved file of the active drawing into another folder.
        var doc = ActiveAny(expected).doc;
        if (!Directory.Exists(folder)) throw new ApiException("Folder not found: " + folder);
        // DBMOD is nonzero while the active drawing has unsaved changes, so the file on disk would
        // differ from what is shown.
        if (Convert.ToInt32(Core.Application.GetSystemVariable("DBMOD")) != 0)
            throw new ApiException("The drawing has unsaved changes. Save it first (save_drawing) so the exported file matches what was approved.");
        // The copy keeps the drawing's file name.
        var target = Path.Combine(folder, Path.GetFileName(doc.Name));
        if (File.Exists(target) && !overwrite)
            throw new ApiException(target + " already exists. Pass overwrite=true to replace it.");
        // File.Copy reads the file on disk, not the drawing in memory.
        File.Copy(doc.Name, target, overwrite);
        return new { path = target, note = "Copied the saved DWG. A review session can now be created on it (e.g. in Kord)." };
    }

    private static object ZoomExtents(string? expected)
    {
        var (doc, kind) = ActiveAny(expected);
        // Model drawings zoom through ModelGhosts, and P&IDs through ZoomTo with no extra bounds.
        // False means there was nothing to show.
        var zoomed = kind == "model" ? ModelGhosts.ZoomTo(doc, null, true) : ZoomTo(doc, null);
        if (!zoomed)
            return new { zoomed = false, kind, note = kind == "model" ? "The model has no parts yet." : "The drawing has no P&ID content yet." };
        return new { zoomed = true, kind, note = (string?)null };
    }

    /// <summary>Zoom the Model tab to the P&ID content plus <paramref name="extra"/>; false if there is nothing to show.</summary>
    private static bool ZoomTo(Document doc, Extents3d? extra)
    {
        // Zooms the active view to the P&ID content, plus any extra bounds, and returns false when
        // there is nothing to show.
        using (doc.LockDocument())
        {
            // TILEMODE 1 is the Model tab, where the view is then set.
            if (Convert.ToInt32(Core.Application.GetSystemVariable("TILEMODE")) != 1)
                Core.Application.SetSystemVariable("TILEMODE", 1);
            var db = doc.Database;
            // Extra bounds, when given, seed the box and count as content, so ghosts alone are
            // enough to zoom on an otherwise empty drawing.
            var ext = extra ?? new Extents3d();
            var any = extra.HasValue;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId objectId in space)
                {
                    if (tr.GetObject(objectId, OpenMode.ForRead) is not Entity ent) continue;
                    // Only P&ID assets, line segments and P&ID annotations count toward the box;
                    // other entities are ignored.
                    if (ent is Asset || ent is LineSegment || PnIDAnnotationUtils.IsPnIDAnnotation(objectId))
                    {
                        // An entity whose extents cannot be computed throws and is skipped.
                        try
                        {
                            // The first entity's extents start the box; empty extents would hold the origin.
                            var e = ent.GeometricExtents;
                            if (any) ext.AddExtents(e); else ext = e;
                            any = true;
                        }
                        catch { }
                    }
                }
                tr.Commit();
            }
            if (!any) return false;
            var view = doc.Editor.GetCurrentView();
            // The box gets a 12% margin and is then widened in one direction to match the view's
            // aspect ratio. Content of 100 × 50 becomes 112 × 56; in a 16:9 view (about 1.78),
            // 112/56 = 2 is wider, so the height becomes 112 / 1.78 ≈ 63.
            var width = (ext.MaxPoint.X - ext.MinPoint.X) * 1.12;
            var height = (ext.MaxPoint.Y - ext.MinPoint.Y) * 1.12;
            var aspect = view.Width / view.Height;
            if (width / height > aspect) height = width / aspect;
            else width = height * aspect;
            // The view is centered on the content box.
            view.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
            view.Width = width;
            view.Height = height;
            doc.Editor.SetCurrentView(view);
            return true;
        }
    }

    /// <summary>
    /// Called before applying changes, so new objects land on the Model tab; it logs only when it
    /// actually switches.
    /// </summary>
    internal static void EnsureModelTab(Log log)
    {
        if (Convert.ToInt32(Core.Application.GetSystemVariable("TILEMODE")) != 1)
        {
            Core.Application.SetSystemVariable("TILEMODE", 1);
            log.Info("Switched to the Model tab.", false);
        }
    }

    private static (Document doc, DataLinksManager dlm) ActivePid(string? expected)
    {
        // Dlm throws first when no project with a P&ID part is open.
        var dlm = Dlm();
        var doc = Core.Application.DocumentManager.MdiActiveDocument
                  ?? throw new ApiException("No drawing is open in Plant 3D.");
        var name = Path.GetFileName(doc.Name);
        if (!string.IsNullOrWhiteSpace(expected) &&
            !Same(Path.GetFileNameWithoutExtension(expected), Path.GetFileNameWithoutExtension(name)))
            throw new ApiException($"The active drawing is {name}, not {expected}. Call open_drawing first.");
        // -1 means the drawing is not registered in the P&ID part, even if it belongs to another
        // part of the project.
        if (dlm.GetDrawingId(doc.Database) == -1)
            throw new ApiException(name + " is not a P&ID drawing of the open project.");
        return (doc, dlm);
    }

    /// <summary>
    /// The P&amp;ID part's data-links manager; it throws when no project, or no P&amp;ID part, is
    /// available.
    /// </summary>
    private static DataLinksManager Dlm() =>
        (PlantApplication.ProjectPart("PnId")
         ?? throw new ApiException("No Plant 3D project is open. Open the project in Project Manager.")).DataLinksManager;

    /// <summary>
    /// Folder of the current project; it throws when no project is open.
    /// </summary>
    private static string ProjectFolder()
    {
        var folder = PlantApplication.CurrentProject?.ProjectFolderPath;
        if (folder == null) throw new ApiException("No Plant 3D project is open.");
        return folder;
    }

    /// <summary>
    /// Finds a drawing row by name, ignoring extension, case and trailing '?'; without a match the
    /// error lists every drawing of the project.
    /// </summary>
    private static PnPProjectDrawing FindProjectDrawing(Project prj, string name)
    {
        var drawings = prj.GetPnPDrawingFiles();
        var found = drawings.FirstOrDefault(d =>
            Same(Path.GetFileNameWithoutExtension(d.Name), Path.GetFileNameWithoutExtension(name)));
        if (found is null)
            throw new ApiException($"No P&ID drawing named '{name}' in the project. " +
                                   $"Drawings: {string.Join(", ", drawings.Select(d => d.Name))}.");
        return found;
    }

    /// <summary>Shortest distance from a point to any segment of the existing and the new lines.</summary>
    private static double DistanceToLines(double x, double y, Reader.DrawingInfo model, List<Line> newLines)
    {
        // z is 0, so distances are measured in the drawing plane.
        var point = new Point3d(x, y, 0);
        // With no segments to measure, double.MaxValue is returned.
        var best = double.MaxValue;
        // A new line with a missing or short point is already an error of the preview; it is not measured.
        foreach (var points in model.Lines.Select(l => l.Points)
                     .Concat(newLines.Where(l => l.Points.All(p => p is { Length: >= 2 })).Select(l => l.Points)))
        {
            // Each pair of consecutive points is one segment; a line with a single point adds
            // none.
            for (var i = 0; i + 1 < points.Count; i++)
            {
                var segment = new LineSegment3d(new Point3d(points[i][0], points[i][1], 0),
                                                new Point3d(points[i + 1][0], points[i + 1][1], 0));
                // GetDistanceTo measures to the nearest point of the finite segment, so a point
                // beyond a segment's end is measured to that end point.
                best = Math.Min(best, segment.GetDistanceTo(point));
            }
        }
        return best;
    }

    /// <summary>Tag comparison that ignores case and Plant's trailing '?' markers.</summary>
    private static bool Same(string? a, string? b) =>
        a != null && b != null && string.Equals(a.TrimEnd('?'), b.TrimEnd('?'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetValue&lt;string&gt; throws if the value is not a JSON string, such as a number. required
    /// also rejects values that are missing, null, empty or only whitespace.
    /// </summary>
    private static string? Str(JsonObject args, string key, bool required = false)
    {
        var value = args[key]?.GetValue<string>();
        if (required && string.IsNullOrWhiteSpace(value))
            throw new ApiException("'" + key + "' is required.");
        return value;
    }

    /// <summary>
    /// Anything other than an array gives null, null elements are dropped and a non-string element
    /// throws, so ["Pump", null] becomes ["Pump"].
    /// </summary>
    private static List<string>? StrList(JsonObject args, string key)
    {
        if (args[key] is not JsonArray array) return null;
        return array.Select(n => n?.GetValue<string>()).Where(s => s != null).Select(s => s!).ToList();
    }

    /// <summary>
    /// The record Preview writes to a change set file and ApplyChanges reads back; Changes holds
    /// the change set itself as a JSON string.
    /// </summary>
    private sealed class Stored
    {
        public string Id { get; set; } = "";
        public string Drawing { get; set; } = "";
        /// <summary>
        /// The drawing's fingerprint from Reader at preview time, compared for exact equality on
        /// apply.
        /// </summary>
        public string Fingerprint { get; set; } = "";
        /// <summary>
        /// Returned unchanged by apply, so the caller sees the plan that was approved.
        /// </summary>
        public List<string> Plan { get; set; } = new();
        public string Changes { get; set; } = "";
    }
}
