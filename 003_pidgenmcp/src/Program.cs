using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace pidgen.mcp;

[McpServerToolType]
public static class Tools
{
    [McpServerTool(Name = "get_status", Title = "Plant 3D status", ReadOnly = true, OpenWorld = false),
     Description("Checks that Plant 3D is reachable and reports the open project, where it is stored (local folder, Autodesk Docs via Desktop Connector, or Plant 3D collaboration), the active drawing (kind pid / model / other, unsaved changes, Autodesk Docs lock and sync state), the project's P&ID and 3D model drawings, and who holds the project's writer lock. Call this first.")]
    public static Task<string> GetStatus(CancellationToken ct)
        => PlantPipe.Call("status", new { }, ct);

    [McpServerTool(Name = "get_guide", Title = "pidgen guide and change-set format", ReadOnly = true, OpenWorld = false),
     Description("Returns the pidgen guide: the workflow (status, conventions, read, preview, approval, apply, save), the P&ID change-set format (equipment, instruments, off-page connectors, lines, inline items, labels, update, delete) and the 3D model change-set format. Call it once before the first preview_changes or preview_model_changes if you do not already have the server instructions; the text is the same.")]
    public static Task<string> GetGuide(CancellationToken ct = default)
        => Task.FromResult(
            "(If this text did not reach you as server instructions, get_guide returns it.)\r\n" +
            "These tools create, read, update and delete P&ID content AND 3D piping models in Autodesk Plant 3D\r\n" +
            "2027 running on this computer, through the pidgen plug-in. P&ID drawings use get_conventions /\r\n" +
            "read_drawing / preview_changes; 3D model drawings use get_model_conventions / read_model /\r\n" +
            "preview_model_changes. apply_changes, save_drawing, open_drawing, close_drawing, create_drawing\r\n" +
            "(kind \"model\") and zoom_to_drawing work for both. get_status.activeDrawing.kind says which kind\r\n" +
            "the active drawing is.\r\n" +
            "\r\n" +
            "Workflow\r\n" +
            "1. get_status: Plant 3D reachable? Which project and drawing are open? Who holds the writer lock?\r\n" +
            "   If otherPlantWindows > 0, tell the user to close the other Plant 3D windows: with several\r\n" +
            "   open, requests may reach the wrong one.\r\n" +
            "2. get_conventions before writing anything: tag formats, class property names, style names\r\n" +
            "   (use `search`, e.g. \"pump\", \"valve\"), and port hints. Projects differ; never guess style\r\n" +
            "   or property names.\r\n" +
            "3. read_drawing to see what exists: tags, #handles, positions, ports and connections.\r\n" +
            "4. preview_changes with a change set. Nothing changes in the drawing. Plant 3D shows the change as\r\n" +
            "   a temporary overlay (cyan = added, red = removed, orange = changed) and you get a picture of\r\n" +
            "   it. Look at the picture first: fix overlaps, crossing lines, labels on top of each other or\r\n" +
            "   items off the sheet by previewing again. Then show the user the plan and warnings in plain\r\n" +
            "   words and tell them they can see the overlay in Plant 3D.\r\n" +
            "5. Call apply_changes only after the user explicitly approves that exact plan. Approval of an\r\n" +
            "   earlier plan does not carry over; if they ask for edits, preview again. If they reject it,\r\n" +
            "   call clear_preview.\r\n" +
            "6. Applied changes are not saved. Tell the user they can review in Plant 3D and undo the whole\r\n" +
            "   change with U / Ctrl+Z. Ask before save_drawing.\r\n" +
            "7. Optional: export_dwg copies the saved DWG to a shared folder (e.g. Egnyte) so a review session\r\n" +
            "   can be created on it (e.g. in Kord).\r\n" +
            "One writer per project at a time: if apply or save reports another writer, tell the user who.\r\n" +
            "Project administration (confirm each with the user; never on a project the user said not to edit):\r\n" +
            "open_project switches projects (close drawings first with close_drawing); create_project makes a new\r\n" +
            "project from a template project's settings; list_class_properties / add_class_properties manage\r\n" +
            "class properties; xdb_status shows external-database mappings and reload_mapped_properties refreshes\r\n" +
            "mapped values from that database (Plant 3D's \"Reload Mapped Properties\").\r\n" +
            "get_status.storage says where the project lives. kind \"desktopConnector\" = an Autodesk Docs\r\n" +
            "(ACC) folder synced by Autodesk Desktop Connector: saving uploads a new version to Docs by\r\n" +
            "itself, the Docs file lock on the open drawing is the writer lock (activeDrawing.autodeskDocs\r\n" +
            "shows lock and sync state), and export to Egnyte is optional because colleagues can open the\r\n" +
            "saved drawing from Autodesk Docs. kind \"plantCloud\" = Plant 3D collaboration project; the user\r\n" +
            "checks drawings out and in through Project Manager. kind \"local\" = plain folder with the\r\n" +
            "pidgen.writer.lock file.\r\n" +
            "Ask before create_drawing. Do not edit drawings the user did not mention.\r\n" +
            "\r\n" +
            "More\r\n" +
            "- check_drawing: read-only P&ID check (open line ends, valves not in a line, missing, incomplete\r\n" +
            "  or duplicate tags, spec/size changes within a line number, diagonal segments, overlapping\r\n" +
            "  equipment, unconnected instruments). Issues are numbered and circled in Plant 3D. Report them\r\n" +
            "  briefly by severity and offer fixes as one previewed change set.\r\n" +
            "- export_lists: equipment, line, valve and instrument lists as an Excel workbook. To compare the\r\n" +
            "  drawing with a list the user pastes (line list, instrument index), use read_drawing and\r\n" +
            "  report missing, extra and mismatched entries.\r\n" +
            "- Bulk edits (renumber lines, change a spec, set a property on many items): read the drawing,\r\n" +
            "  list every match with old and new values, and preview them as ONE change set (one undo\r\n" +
            "  step). Valves take their spec and size from the line they sit in.\r\n" +
            "- Sketches, photos, screenshots or PDFs of P&IDs: list what you see (equipment, valves,\r\n" +
            "  instruments, lines, sizes, line numbers, unreadable text) and ask about anything unclear;\r\n" +
            "  map items to this project's styles and tag formats; lay out cleanly, keeping the sketch's\r\n" +
            "  arrangement and flow direction; compare the preview picture with the sketch before\r\n" +
            "  showing the plan.\r\n" +
            "- Kord review (needs the Kord connector in this chat): save, export_dwg to the local folder that\r\n" +
            "  syncs to the Kord-linked shared drive, then create the Kord review session with that file and\r\n" +
            "  share its link. Kord comments can come back as changes: read the session's comments, match\r\n" +
            "  them to tags with read_drawing, preview one change set, and resolve comments in Kord only\r\n" +
            "  after the change is applied, saved and the user agrees.\r\n" +
            "\r\n" +
            "Change set (preview_changes `changes`)\r\n" +
            "{\r\n" +
            "  \"drawing\": \"AI-DEMO-001.dwg\",                       // must be the active drawing\r\n" +
            "  \"create\": { \"equipment\": [Item], \"instruments\": [Item], \"offpage\": [Item], \"lines\": [Line], \"inline\": [Item] },\r\n" +
            "  \"update\": [ { \"ref\": \"P-101\" or \"#1A3\", \"props\": {..}, \"groupProps\": {..}, \"moveTo\": [x, y], \"linkTo\"?: row, \"unlink\"?: true } ],\r\n" +
            "  \"delete\": [ \"HV-102\", \"#1A3\" ]\r\n" +
            "}\r\n" +
            "Applied in the order delete, update, create.\r\n" +
            "Item: { \"id\", \"style\", \"x\", \"y\", \"rotation\"? (degrees), \"props\"?, \"label\"?, \"labelAt\"? [x, y], \"linkTo\"? (offpage only) }\r\n" +
            "Line: { \"id\", \"style\", \"points\": [[x, y], ...], \"from\"?, \"to\"?, \"props\"?, \"groupProps\"?, \"label\"?, \"labelAt\"? }\r\n" +
            "- \"id\" is only a key inside the change set. The real tag is computed by Plant 3D from props\r\n" +
            "  following the project's tag formats (get_conventions), e.g. equipment Type + Number,\r\n" +
            "  hand valves Code + Number, lines Size + Spec (segment props) + Service + LineNumber (groupProps).\r\n" +
            "- \"from\"/\"to\" accept a new id, or an existing item's tag or #handle. Line ends snap to the\r\n" +
            "  nearest connection port of that item, so put them on or near the port (see ports from\r\n" +
            "  read_drawing or portHints).\r\n" +
            "- Keep lines orthogonal (horizontal and vertical segments only).\r\n" +
            "- Inline items (valves, inline instruments) must lie exactly on a straight segment of a new or\r\n" +
            "  existing line; their rotation follows the line.\r\n" +
            "- Off-page connectors go in \"offpage\" with a style from get_conventions.offPageConnectors; a line\r\n" +
            "  can start or end at one (\"from\"/\"to\" its id, tag or #handle). At rotation 0 the symbol is an\r\n" +
            "  arrow from (x, y) pointing +x (about 1.7 long); rotation 180 points -x, 90 points up. Point the\r\n" +
            "  arrow the way the stream flows: into the sheet for a feed, off the sheet for a product or vent.\r\n" +
            "  The line attaches to the connector end that faces it. Use one at every stream that leaves\r\n" +
            "  the sheet (feeds, utilities, vents, products). The line must leave the connector along its arrow\r\n" +
            "  (a sideways line is refused), so put the first corner at least an inch away.\r\n" +
            "- Linking sheets: list_offpage_connectors gives every connector in the project with its \"row\" id;\r\n" +
            "  \"linkTo\": <row> on a new connector, or \"update\": [{\"ref\": \"#handle\", \"linkTo\": <row>}] /\r\n" +
            "  {\"ref\": \"#handle\", \"unlink\": true}, links or unlinks it to the twin connector in another drawing.\r\n" +
            "  read_drawing shows \"row\" and \"linkedTo\" on connectors; Plant 3D marks unlinked ones in red and\r\n" +
            "  linked ones in green. The link is stored in the project when the drawing is saved.\r\n" +
            "- Labels: \"Equipment Tag\" for equipment, \"Valve Label\" for hand valves, \"Pipeline Tag\" for lines.\r\n" +
            "  Place labelAt clear of other text and symbols.\r\n" +
            "- Units are drawing inches; the sheet is about 27 x 20 (x right, y up). Keep 1 inch margins and\r\n" +
            "  4-6 inches between equipment.\r\n" +
            "- Deleting a line removes the valves on it. Moving equipment does not reroute its lines; prefer\r\n" +
            "  delete-and-recreate for layout changes.\r\n" +
            "\r\n" +
            "3D models (model change set for preview_model_changes `changes`)\r\n" +
            "Workflow: get_status (kind must be \"model\"; otherwise open_drawing a model drawing or create_drawing\r\n" +
            "with kind \"model\") -> get_model_conventions (specs; call again with `spec` for its part types and\r\n" +
            "sizes; equipment packages) -> describe_equipment for the nozzles of a package -> read_model ->\r\n" +
            "preview_model_changes (3D overlay + isometric picture) -> user approval -> apply_changes -> read_model\r\n" +
            "to verify -> save_drawing when asked. One undo step per apply.\r\n" +
            "{\r\n" +
            "  \"drawing\": \"MODEL-200.dwg\",\r\n" +
            "  \"create\": {\r\n" +
            "    \"equipment\": [ { \"id\": \"P-101\", \"package\": \"CentrifugalPump\", \"at\": [x, y, z], \"rotation\"?: deg,\r\n" +
            "                     \"params\"?: {\"D\": 36}, \"props\"?: {\"Type\": \"P\", \"Number\": \"101\"} } ],\r\n" +
            "    \"pipes\": [ { \"id\": \"L1\", \"spec\": \"AS\", \"size\": \"4\\\"\", \"points\": [[x, y, z], ...],\r\n" +
            "                 \"from\"?: \"T-101:N2\", \"to\"?: \"P-101:S1\", \"lineNumber\"?: \"4-AS-PW-1001-0-N\",\r\n" +
            "                 \"props\"?: {}, \"groupProps\"?: {}, \"autoFlange\"?: true } ],\r\n" +
            "    \"inline\": [ { \"id\": \"V1\", \"type\": \"Valve\", \"match\"?: {\"ValveBodyType\": \"GATE\"}, \"on\": \"L1\",\r\n" +
            "                  \"at\": [x, y, z], \"spec\"?, \"size\"?, \"props\"?: {\"Code\": \"HV\", \"Number\": \"102\"} } ]\r\n" +
            "  },\r\n" +
            "  \"update\": [ { \"ref\": \"P-101\" or \"#1A3\", \"props\": {..}, \"moveBy\"?: [dx, dy, dz] } ],\r\n" +
            "  \"delete\": [ \"HV-102\", \"#1A3\" ]\r\n" +
            "}\r\n" +
            "- Coordinates are model units (inches or mm per get_model_conventions.units): x east, y north, z up.\r\n" +
            "  Equipment \"at\" is its base/insertion point. Rotation is degrees about z.\r\n" +
            "- Equipment comes from Plant 3D's equipment packages (describe_equipment shows nozzles and shape\r\n" +
            "  parameters) or the project's saved templates. The tag follows the 3D tag format (usually\r\n" +
            "  Type + Number in props). read_model lists each nozzle's port name (S10001, ...), tag (N-1)\r\n" +
            "  and world position/direction; refer to it as \"TAG:S10002\", \"TAG:N-2\" or \"TAG:N2\".\r\n" +
            "- Pipes: a centreline through \"points\"; corners get elbows of the spec (the corner angle must\r\n" +
            "  exist in the spec, usually 90 or 45), so keep runs orthogonal. With \"from\"/\"to\" the first/last\r\n" +
            "  point snaps to that port and the pipe is connected to it; a flanged port gets a flange\r\n" +
            "  automatically (autoFlange). Put the first/last point ON the port position from read_model\r\n" +
            "  (or describe the route from the nozzle outward along its direction). Without from/to the\r\n" +
            "  ends stay open. \"lineNumber\" is the full line-number tag in the project format\r\n" +
            "  (get_model_conventions.tagFormats.P3dLineGroup); it creates or reuses the line group.\r\n" +
            "- Inline items are spec parts inserted into a pipe: \"type\" is a part type of the spec (Valve,\r\n" +
            "  Flange, Reducer, ...), \"match\" filters the candidates by property (ValveBodyType BALL/GATE/\r\n" +
            "  CHECK/GLOBE, PressureClass, EndType, Manufacturer ...); the first match is used and the plan\r\n" +
            "  names it. \"at\" is the item's centre; it is moved onto the pipe centreline. Plant 3D adds the\r\n" +
            "  mating flanges and gaskets of a flanged valve itself.\r\n" +
            "- A pipe with corners becomes several pipe parts (ids L1.1, L1.2, ...); \"on\": \"L1\" picks the run\r\n" +
            "  nearest \"at\".\r\n" +
            "- update: props are 3D class properties (read_model.props shows the names); unknown names are\r\n" +
            "  reported. moveBy only moves equipment or supports; connected pipes are not rerouted.\r\n" +
            "- delete removes the part; connected pipes stay with an open end.\r\n" +
            "- From a P&ID: read_pid_for_3d <drawing> lists its equipment (with nozzles), lines (spec, size, size3d,\r\n" +
            "  from/to, inline valves) and the mapped 3D classes. Give each model item \"pid\": the P&ID tag (equipment\r\n" +
            "  \"T-101\", valve \"HV-102\", line tag or \"#row\"); on apply Plant 3D copies the P&ID data onto the part\r\n" +
            "  (tags, line number, service, mapped properties), which is the P&ID/3D link. One pipe per P&ID line,\r\n" +
            "  from/to the nozzles that line connects (N-1 on the P&ID = the equipment package nozzle you choose; say\r\n" +
            "  which in the plan). Items read_pid_for_3d marks as placed3dRow already exist: do not place them again.\r\n" +
            "- A tag ending in \"?\" is flagged by Plant 3D as a duplicate in the project (also stale rows after\r\n" +
            "  a Plant crash: the user runs Audit Project in Project Manager).\r\n" +
            "- Sizes: \"4\\\"\", \"1 1/2\\\"\", \"100mm\". Spec part types and sizes come from get_model_conventions.");

    [McpServerTool(Name = "get_conventions", Title = "Project tagging and symbols", ReadOnly = true, OpenWorld = false),
     Description("Project discovery. Returns the project's tag formats, which format each class uses, the property names of classes, the available symbol/line/label style names, and connection-point hints for common symbols. Read this before writing any change set; styles and tag fields differ per project.")]
    public static Task<string> GetConventions(
        [Description("Optional text to filter style names, e.g. \"pump\", \"valve\", \"tank\", \"instrument\". Omit to list all P&ID styles.")] string search = null,
        [Description("Optional class names to describe (properties and tag format), e.g. [\"CentrifugalPump\", \"GateValve\", \"PipeLines\"]. Default: the main base classes.")] string[] classes = null,
        CancellationToken ct = default)
        => PlantPipe.Call("get_conventions", new { search, classes }, ct);

    [McpServerTool(Name = "read_drawing", Title = "Read P&ID drawing", ReadOnly = true, OpenWorld = false),
     Description("Reads the active P&ID drawing: every equipment item, valve, instrument and nozzle (tag, #handle, class, style, position, extents, connection ports, properties, connected lines) and every line (tag, #handle, points, from/to, line number, service, items on it).")]
    public static Task<string> ReadDrawing(
        [Description("Optional drawing file name to check against the active drawing, e.g. \"AI-DEMO-001.dwg\".")] string drawing = null,
        CancellationToken ct = default)
        => PlantPipe.Call("read_drawing", new { drawing }, ct);

    [McpServerTool(Name = "open_drawing", Title = "Open a P&ID or 3D model drawing", Destructive = false, OpenWorld = false),
     Description("Opens a P&ID or 3D model drawing of the current project in Plant 3D (or switches to it if already open) and makes it the active drawing. The reply says which kind it is.")]
    public static Task<string> OpenDrawing(
        [Description("Drawing name, e.g. \"AI-DEMO-001\" or \"MODEL-200.dwg\".")] string name,
        CancellationToken ct = default)
        => PlantPipe.Call("open_drawing", new { name }, ct);

    [McpServerTool(Name = "create_drawing", Title = "Create a P&ID or 3D model drawing", Destructive = false, OpenWorld = false),
     Description("Adds a new, empty drawing to the current project (from the project's template), saves it and makes it active: a P&ID (kind \"pid\", default) or a 3D model (kind \"model\", in the Plant 3D Models folder). Ask the user for the name and confirm before creating it.")]
    public static Task<string> CreateDrawing(
        [Description("New drawing name without spaces, e.g. \"PID-200\" or \"MODEL-200\".")] string name,
        [Description("\"pid\" (default) or \"model\" for a 3D model drawing.")] string kind = "pid",
        CancellationToken ct = default)
        => PlantPipe.Call("create_drawing", new { name, kind }, ct);

    [McpServerTool(Name = "get_model_conventions", Title = "3D project specs, sizes and equipment", ReadOnly = true, OpenWorld = false),
     Description("Project discovery for 3D models: units, the piping specs of the project, and with `spec` the part types (Pipe, Elbow, Valve, Flange, Tee, ...) and sizes that spec provides; the equipment packages and templates that can be placed; the 3D tag formats. Read this before writing a model change set; specs and sizes differ per project.")]
    public static Task<string> GetModelConventions(
        [Description("Optional spec name (from the `specs` list) to list its part types and sizes, e.g. \"AS\".")] string spec = null,
        [Description("Optional text to filter part types and equipment names, e.g. \"valve\", \"pump\".")] string search = null,
        CancellationToken ct = default)
        => PlantPipe.Call("get_model_conventions", new { spec, search }, ct);

    [McpServerTool(Name = "describe_equipment", Title = "Describe an equipment package", ReadOnly = true, OpenWorld = false),
     Description("Describes one equipment package or project template (from get_model_conventions.equipment): type, nozzles (index, size, end type), shape parameters (e.g. D, H, L) that a model change set may set in `params`.")]
    public static Task<string> DescribeEquipment(
        [Description("Package or template name, e.g. \"CentrifugalPump\", \"VerticalVessel\".")] string name,
        CancellationToken ct = default)
        => PlantPipe.Call("describe_equipment", new { name }, ct);

    [McpServerTool(Name = "read_pid_for_3d", Title = "Read a P&ID for 3D modelling", ReadOnly = true, OpenWorld = false),
     Description("Reads a project P&ID through Plant 3D's P&ID-to-3D interop: its equipment with nozzles, line groups and lines (spec, size and the 3D equivalent size, from/to items, inline valves, branches), the 3D classes each P&ID class maps to, and which items already exist in a 3D model. Use it to plan a model change set whose items carry \"pid\" references, so the P&ID data is copied onto the 3D parts (the P&ID/3D link).")]
    public static Task<string> ReadPidFor3d(
        [Description("P&ID drawing name, e.g. \"PID-200\" or \"KORD-TEST-01.dwg\".")] string drawing,
        CancellationToken ct = default)
        => PlantPipe.Call("read_pid_for_3d", new { drawing }, ct);

    [McpServerTool(Name = "read_model", Title = "Read 3D model drawing", ReadOnly = true, OpenWorld = false),
     Description("Reads the active 3D model drawing: every equipment item (tag, #handle, position, extents, nozzles with world position, direction and what they connect to), pipe (start/end, size, spec, line number), elbow, valve, flange and support, with ports, connections and properties.")]
    public static Task<string> ReadModel(
        [Description("Optional drawing file name to check against the active drawing, e.g. \"MODEL-200.dwg\".")] string drawing = null,
        CancellationToken ct = default)
        => PlantPipe.Call("read_model", new { drawing }, ct);

    [McpServerTool(Name = "preview_model_changes", Title = "Preview 3D model changes", ReadOnly = true, OpenWorld = false),
     Description("Validates a 3D model change set against the active model drawing WITHOUT changing it, and returns a numbered plan, warnings and a changeset_id (apply it with apply_changes after the user approves). Plant 3D shows the change as a temporary 3D overlay (cyan = added, red = removed, orange = changed) and a picture of an isometric view is returned. Model change-set format (equipment from packages, pipes with points or from/to ports, inline valves, update, delete): server instructions or get_guide.")]
    public static async Task<CallToolResult> PreviewModelChanges(
        [Description("The model change set: {\"drawing\": \"MODEL-200.dwg\", \"create\": {\"equipment\": [], \"pipes\": [], \"inline\": []}, \"update\": [], \"delete\": []}.")] JsonElement changes,
        [Description("Zoom Plant 3D's view to fit the model and the proposed change, switching a plan view to isometric (default true).")] bool zoom = true,
        [Description("Return a picture of Plant 3D's view with the overlay (default true).")] bool picture = true,
        CancellationToken ct = default)
        => await WithPicture(await PlantPipe.Call("preview_model_changes", new { changes, zoom }, ct), picture, ct);

    [McpServerTool(Name = "preview_changes", Title = "Preview P&ID changes", ReadOnly = true, OpenWorld = false),
     Description("Validates a change set against the active drawing WITHOUT changing it, and returns a numbered plan, warnings and a changeset_id. It also draws the change in Plant 3D as a temporary overlay (cyan = added, red = removed, orange = changed; not part of the drawing) and returns a picture of it. Look at the picture to check the layout before showing the plan; show the user the plan and wait for explicit approval before apply_changes. Change-set format: server instructions or get_guide.")]
    public static async Task<CallToolResult> PreviewChanges(
        [Description("The change set: {\"drawing\": \"X.dwg\", \"create\": {\"equipment\": [], \"instruments\": [], \"lines\": [], \"inline\": []}, \"update\": [], \"delete\": []}.")] JsonElement changes,
        [Description("Zoom Plant 3D's view to fit the drawing and the proposed change (default true).")] bool zoom = true,
        [Description("Return a picture of Plant 3D's view with the overlay (default true).")] bool picture = true,
        CancellationToken ct = default)
        => await WithPicture(await PlantPipe.Call("preview_changes", new { changes, zoom }, ct), picture, ct);

    [McpServerTool(Name = "check_drawing", Title = "Check P&ID for problems", ReadOnly = true, OpenWorld = false),
     Description("Read-only P&ID check of the active drawing: line ends connected to nothing, valves not in a line, missing/incomplete/duplicate tags, spec or size changes within a line number, diagonal segments, overlapping equipment, unconnected instruments. Each issue is numbered and circled in Plant 3D (temporary overlay), and a picture is returned. Fixes go through preview_changes.")]
    public static async Task<CallToolResult> CheckDrawing(
        [Description("Optional drawing file name to check against the active drawing.")] string drawing = null,
        [Description("Zoom Plant 3D's view to fit the drawing and the marks (default true).")] bool zoom = true,
        [Description("Return a picture of Plant 3D's view with the marks (default true).")] bool picture = true,
        CancellationToken ct = default)
        => await WithPicture(await PlantPipe.Call("check_drawing", new { drawing, zoom }, ct), picture, ct);

    [McpServerTool(Name = "clear_preview", Title = "Clear preview overlay", Destructive = false, OpenWorld = false),
     Description("Removes the temporary preview / check overlay from Plant 3D's view, e.g. when the user rejects a plan. The drawing itself is not affected.")]
    public static Task<string> ClearPreview(CancellationToken ct)
        => PlantPipe.Call("clear_preview", new { }, ct);

    [McpServerTool(Name = "export_lists", Title = "Export equipment/line/valve/instrument lists", Destructive = false, OpenWorld = false),
     Description("Writes the active drawing's equipment list, line list, valve list and instrument list (tags, line numbers, from/to, properties) to one Excel workbook, one sheet per list. Returns the file path and row counts. For a quick look or a cross-check against a list the user pasted, read_drawing is enough.")]
    public static async Task<string> ExportLists(
        [Description("Destination folder. Default: Documents\\pidgen Exports.")] string folder = null,
        [Description("Optional drawing file name to check against the active drawing.")] string drawing = null,
        CancellationToken ct = default)
    {
        var reply = await PlantPipe.Call("read_drawing", new { drawing }, ct);
        var doc = JsonNode.Parse(reply);
        if (doc?["ok"]?.GetValue<bool>() != true) return doc?.ToJsonString() ?? "{\"ok\":false}";
        var result = doc["result"];
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "pidgen Exports");
        try
        {
            Directory.CreateDirectory(folder);
            var stem = Path.GetFileNameWithoutExtension(result["drawing"]?.ToString() ?? "drawing");
            var file = Path.Combine(folder, $"{stem} lists {DateTime.Now:yyyy-MM-dd HHmm}.xlsx");
            var sheets = Lists.Build(result);
            Lists.WriteXlsx(file, sheets);
            return JsonSerializer.Serialize(new { ok = true, result = new { file, sheets = sheets.Select(s => new { s.Name, rows = s.Rows.Count }) } });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, error = "Could not write the workbook: " + ex.Message }); }
    }

    // Replaces the raw JSON reply with content blocks: the JSON as text plus a PNG of Plant 3D's view
    // (overlay, marks or changed geometry), when the reply carries a plantProcessId and the caller
    // asked for a picture. Failures only cost the picture; the text always comes.
    private static async Task<CallToolResult> WithPicture(string reply, bool picture, CancellationToken ct)
    {
        var content = new System.Collections.Generic.List<ContentBlock> { new TextContentBlock { Text = reply } };
        var doc = JsonNode.Parse(reply);
        bool ok = doc?["ok"]?.GetValue<bool>() == true;
        var pid = doc?["result"]?["plantProcessId"]?.GetValue<int>();
        bool worth = ok && picture && (doc?["result"]?["changesetId"] != null
                                       || doc?["result"]?["issues"] != null);
        if (worth && pid.HasValue)
        {
            await Task.Delay(600, ct); // let Plant 3D apply the overlay / marks before it is captured
            var (png, err) = Snapshot.PlantView(pid.Value, 1400);
            if (png != null) content.Add(ImageContentBlock.FromBytes(png, "image/png"));
            else content.Add(new TextContentBlock { Text = "No picture: " + err });
        }
        return new CallToolResult { Content = content, IsError = !ok };
    }

    [McpServerTool(Name = "apply_changes", Title = "Apply approved P&ID or 3D model changes", Destructive = true, OpenWorld = false),
     Description("Applies a previewed change set (P&ID or 3D model) to the active drawing. ONLY call this after the user has explicitly approved the exact plan returned by preview_changes / preview_model_changes for this changeset_id. Fails if the drawing changed since the preview. The result is not saved; the user can undo it in Plant 3D with U / Ctrl+Z.")]
    public static Task<string> ApplyChanges(
        [Description("The changeset_id returned by preview_changes or preview_model_changes.")] string changeset_id,
        CancellationToken ct = default)
        => PlantPipe.Call("commit_changes", new { changeset_id }, ct);

    [McpServerTool(Name = "save_drawing", Title = "Save the active drawing", Destructive = true, OpenWorld = false),
     Description("Saves the active drawing (P&ID or 3D model), which also updates the project database (Data Manager, reports). Ask the user before saving.")]
    public static Task<string> SaveDrawing(
        [Description("Optional drawing file name to check against the active drawing.")] string drawing = null,
        CancellationToken ct = default)
        => PlantPipe.Call("save_drawing", new { drawing }, ct);

    [McpServerTool(Name = "export_dwg", Title = "Export DWG to a folder", Destructive = false, OpenWorld = false),
     Description("Copies the saved active drawing to a folder, e.g. a synced Egnyte folder, so it can be shared or put into a review session (e.g. Kord). The drawing must be saved first.")]
    public static Task<string> ExportDwg(
        [Description("Destination folder, e.g. \"Z:\\\\Shared\\\\Engineering\\\\...\".")] string folder,
        [Description("Optional drawing file name to check against the active drawing.")] string drawing = null,
        [Description("Replace an existing file with the same name.")] bool overwrite = false,
        CancellationToken ct = default)
        => PlantPipe.Call("export_dwg", new { folder, drawing, overwrite }, ct);

    [McpServerTool(Name = "zoom_to_drawing", Title = "Zoom to the drawing content", Destructive = false, OpenWorld = false),
     Description("Zooms Plant 3D's view to fit the content of the active drawing (P&ID symbols, or 3D parts in an isometric view), e.g. after applying changes so the user can review them. Changes only the view.")]
    public static Task<string> ZoomToDrawing(
        [Description("Optional drawing file name to check against the active drawing.")] string drawing = null,
        CancellationToken ct = default)
        => PlantPipe.Call("zoom_extents", new { drawing }, ct);

    [McpServerTool(Name = "open_project", Title = "Open another Plant 3D project", Destructive = false, OpenWorld = false),
     Description("Switches Plant 3D to another project (path of its folder or Project.xml), like Project Manager → Open Project. Fails while drawings are open: close them first (close_drawing). Confirm with the user before switching.")]
    public static Task<string> OpenProject(
        [Description("Project folder or Project.xml path.")] string path,
        CancellationToken ct = default)
        => PlantPipe.Call("open_project", new { path }, ct);

    [McpServerTool(Name = "close_drawing", Title = "Close a drawing", Destructive = true, OpenWorld = false),
     Description("Closes an open drawing (the active one if no name). save=true saves it first; otherwise unsaved changes are lost, so check get_status.activeDrawing.unsavedChanges and ask the user.")]
    public static Task<string> CloseDrawing(
        [Description("Drawing name, e.g. \"PID-200\". Default: the active drawing.")] string name = null,
        [Description("Save before closing (default false = discard unsaved changes).")] bool save = false,
        CancellationToken ct = default)
        => PlantPipe.Call("close_drawing", new { name, save }, ct);

    [McpServerTool(Name = "create_project", Title = "Create a Plant 3D project from a template", Destructive = false, OpenWorld = false),
     Description("Creates a new Plant 3D project <folder>\\<name> with the classes, properties, tag formats, symbol styles, specs and iso/ortho setup of a template project (like New Project → Copy settings from existing project), without its drawings or data. Ask the user for name, folder and template and confirm before creating.")]
    public static Task<string> CreateProject(
        [Description("New project name (also the folder name).")] string name,
        [Description("Parent folder in which the project folder is created.")] string folder,
        [Description("Template project: its folder or Project.xml.")] string template,
        [Description("Optional project description.")] string description = null,
        CancellationToken ct = default)
        => PlantPipe.Call("create_project", new { name, folder, template, description }, ct);

    [McpServerTool(Name = "list_offpage_connectors", Title = "Off-page connectors in the project", ReadOnly = true, OpenWorld = false),
     Description("Lists every off-page connector in the project's P&ID drawings with its row id, drawing, #handle, description, connector number and the connector it is linked to, if any. Use the row id as linkTo on a new or updated connector to link it to its twin in another drawing (Plant 3D's Connect to).")]
    public static Task<string> ListOffpageConnectors(CancellationToken ct = default)
        => PlantPipe.Call("list_offpage_connectors", new { }, ct);

    [McpServerTool(Name = "list_class_properties", Title = "List a P&ID class's properties", ReadOnly = true, OpenWorld = false),
     Description("Lists the properties (own and inherited), tag format and annotation style of a P&ID class of the open project, e.g. Instrumentation, ControlValve, Equipment, PipeLines.")]
    public static Task<string> ListClassProperties(
        [Description("Class name as in get_conventions, e.g. \"Instrumentation\".")] string @class,
        CancellationToken ct = default)
        => PlantPipe.Call("list_class_properties", new { @class }, ct);

    [McpServerTool(Name = "add_class_properties", Title = "Add string properties to a P&ID class", Destructive = true, OpenWorld = false),
     Description("Adds string properties to a P&ID class of the open project (Project Setup → Class Definitions → Add) and saves the project. Existing names are skipped. This changes the project for everyone who uses it: confirm with the user first; never on a project the user said not to edit.")]
    public static Task<string> AddClassProperties(
        [Description("Class name, e.g. \"Instrumentation\".")] string @class,
        [Description("Property names, letters/digits/underscore, e.g. [\"RegistryKey\", \"RegistryTag\"].")] string[] properties,
        CancellationToken ct = default)
        => PlantPipe.Call("add_class_properties", new { @class, properties }, ct);

    [McpServerTool(Name = "xdb_status", Title = "External database mappings", ReadOnly = true, OpenWorld = false),
     Description("Shows the open project's external data sources (name, provider, server, database, connected; never the password) and the property mappings Plant 3D loaded from XDB.edf, with validation results.")]
    public static Task<string> XdbStatus(CancellationToken ct)
        => PlantPipe.Call("xdb_status", new { }, ct);

    [McpServerTool(Name = "reload_mapped_properties", Title = "Reload mapped properties from the external database", Destructive = true, OpenWorld = false),
     Description("Data Manager → Reload Mapped Properties → Reload All: refreshes every mapped property of a class (default: all mapped classes) from the external database, for one drawing or the whole project. The values go to the project database at once; read_drawing shows them. Tell the user before running it.")]
    public static Task<string> ReloadMappedProperties(
        [Description("Optional class name, e.g. \"Instrumentation\".")] string @class = null,
        [Description("Optional drawing name: refresh only that drawing's items (fast). Default: the whole project, which walks every mapped item and can take a long time.")] string drawing = null,
        CancellationToken ct = default)
        => PlantPipe.Call("reload_mapped_properties", new { @class, drawing }, ct);

    [McpServerTool(Name = "release_writer_lock", Title = "Release writer lock", Destructive = false, OpenWorld = false),
     Description("Releases this user's writer lock on the project so a colleague can make changes. Only the holder can release it; stale locks expire after 30 minutes.")]
    public static Task<string> ReleaseWriterLock(CancellationToken ct)
        => PlantPipe.Call("release_lock", new { }, ct);

}
