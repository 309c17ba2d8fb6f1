namespace pidgen.mcp;

/// <summary>
/// The instructions an AI app reads when connecting to this server, and the full tool reference
/// behind the get_guide tool.
/// </summary>
public static class Guide
{
    public const string Instructions = """
(If this text did not reach you as server instructions, get_guide returns it.)
These tools create, read, update and delete P&ID content AND 3D piping models in Autodesk Plant 3D
2027 running on this computer, through the pidgen plug-in. P&ID drawings use get_conventions /
read_drawing / preview_changes; 3D model drawings use get_model_conventions / read_model /
preview_model_changes. apply_changes, save_drawing, open_drawing, close_drawing, create_drawing
(kind "model") and zoom_to_drawing work for both. get_status.activeDrawing.kind says which kind
the active drawing is.

Workflow
1. get_status: Plant 3D reachable? Which project and drawing are open? Who holds the writer lock?
   If otherPlantWindows > 0, tell the user to close the other Plant 3D windows: with several
   open, requests may reach the wrong one.
2. get_conventions before writing anything: tag formats, class property names, style names
   (use `search`, e.g. "pump", "valve"), and port hints. Projects differ; never guess style
   or property names.
3. read_drawing to see what exists: tags, #handles, positions, ports and connections.
4. preview_changes with a change set. Nothing changes in the drawing. Plant 3D shows the change as
   a temporary overlay (cyan = added, red = removed, orange = changed) and you get a picture of
   it. Look at the picture first: fix overlaps, crossing lines, labels on top of each other or
   items off the sheet by previewing again. Then show the user the plan and warnings in plain
   words and tell them they can see the overlay in Plant 3D.
5. Call apply_changes only after the user explicitly approves that exact plan. Approval of an
   earlier plan does not carry over; if they ask for edits, preview again. If they reject it,
   call clear_preview.
6. Applied changes are not saved. Tell the user they can review in Plant 3D and undo the whole
   change with U / Ctrl+Z. Ask before save_drawing.
7. Optional: export_dwg copies the saved DWG to a shared folder (e.g. Egnyte) so a review session
   can be created on it (e.g. in Kord).
One writer per project at a time: if apply or save reports another writer, tell the user who.
Project administration (confirm each with the user; never on a project the user said not to edit):
open_project switches projects (close drawings first with close_drawing); create_project makes a new
project from a template project's settings; list_class_properties / add_class_properties manage
class properties; xdb_status shows external-database mappings and reload_mapped_properties refreshes
mapped values from that database (Plant 3D's "Reload Mapped Properties").
get_status.storage says where the project lives. kind "desktopConnector" = an Autodesk Docs
(ACC) folder synced by Autodesk Desktop Connector: saving uploads a new version to Docs by
itself, the Docs file lock on the open drawing is the writer lock (activeDrawing.autodeskDocs
shows lock and sync state), and export to Egnyte is optional because colleagues can open the
saved drawing from Autodesk Docs. kind "plantCloud" = Plant 3D collaboration project; the user
checks drawings out and in through Project Manager. kind "local" = plain folder with the
pidgen.writer.lock file.
Ask before create_drawing. Do not edit drawings the user did not mention.

More
- check_drawing: read-only P&ID check (open line ends, valves not in a line, missing, incomplete
  or duplicate tags, spec/size changes within a line number, diagonal segments, overlapping
  equipment, unconnected instruments). Issues are numbered and circled in Plant 3D. Report them
  briefly by severity and offer fixes as one previewed change set.
- export_lists: equipment, line, valve and instrument lists as an Excel workbook. To compare the
  drawing with a list the user pastes (line list, instrument index), use read_drawing and
  report missing, extra and mismatched entries.
- Bulk edits (renumber lines, change a spec, set a property on many items): read the drawing,
  list every match with old and new values, and preview them as ONE change set (one undo
  step). Valves take their spec and size from the line they sit in.
- Sketches, photos, screenshots or PDFs of P&IDs: list what you see (equipment, valves,
  instruments, lines, sizes, line numbers, unreadable text) and ask about anything unclear;
  map items to this project's styles and tag formats; lay out cleanly, keeping the sketch's
  arrangement and flow direction; compare the preview picture with the sketch before
  showing the plan.
- Kord review (needs the Kord connector in this chat): save, export_dwg to the local folder that
  syncs to the Kord-linked shared drive, then create the Kord review session with that file and
  share its link. Kord comments can come back as changes: read the session's comments, match
  them to tags with read_drawing, preview one change set, and resolve comments in Kord only
  after the change is applied, saved and the user agrees.

Change set (preview_changes `changes`)
{
  "drawing": "AI-DEMO-001.dwg",                       // must be the active drawing
  "create": { "equipment": [Item], "instruments": [Item], "offpage": [Item], "lines": [Line], "inline": [Item] },
  "update": [ { "ref": "P-101" or "#1A3", "props": {..}, "groupProps": {..}, "moveTo": [x, y], "linkTo"?: row, "unlink"?: true } ],
  "delete": [ "HV-102", "#1A3" ]
}
Applied in the order delete, update, create.
Item: { "id", "style", "x", "y", "rotation"? (degrees), "props"?, "label"?, "labelAt"? [x, y], "linkTo"? (offpage only) }
Line: { "id", "style", "points": [[x, y], ...], "from"?, "to"?, "props"?, "groupProps"?, "label"?, "labelAt"? }
- "id" is only a key inside the change set. The real tag is computed by Plant 3D from props
  following the project's tag formats (get_conventions), e.g. equipment Type + Number,
  hand valves Code + Number, lines Size + Spec (segment props) + Service + LineNumber (groupProps).
- "from"/"to" accept a new id, or an existing item's tag or #handle. Line ends snap to the
  nearest connection port of that item, so put them on or near the port (see ports from
  read_drawing or portHints).
- Keep lines orthogonal (horizontal and vertical segments only).
- Inline items (valves, inline instruments) must lie exactly on a straight segment of a new or
  existing line; their rotation follows the line.
- Off-page connectors go in "offpage" with a style from get_conventions.offPageConnectors; a line
  can start or end at one ("from"/"to" its id, tag or #handle). At rotation 0 the symbol is an
  arrow from (x, y) pointing +x (about 1.7 long); rotation 180 points -x, 90 points up. Point the
  arrow the way the stream flows: into the sheet for a feed, off the sheet for a product or vent.
  The line attaches to the connector end that faces it. Use one at every stream that leaves
  the sheet (feeds, utilities, vents, products). The line must leave the connector along its arrow
  (a sideways line is refused), so put the first corner at least an inch away.
- Linking sheets: list_offpage_connectors gives every connector in the project with its "row" id;
  "linkTo": <row> on a new connector, or "update": [{"ref": "#handle", "linkTo": <row>}] /
  {"ref": "#handle", "unlink": true}, links or unlinks it to the twin connector in another drawing.
  read_drawing shows "row" and "linkedTo" on connectors; Plant 3D marks unlinked ones in red and
  linked ones in green. The link is stored in the project when the drawing is saved.
- Labels: "Equipment Tag" for equipment, "Valve Label" for hand valves, "Pipeline Tag" for lines.
  Place labelAt clear of other text and symbols.
- Units are drawing inches; the sheet is about 27 x 20 (x right, y up). Keep 1 inch margins and
  4-6 inches between equipment.
- Deleting a line removes the valves on it. Moving equipment does not reroute its lines; prefer
  delete-and-recreate for layout changes.

3D models (model change set for preview_model_changes `changes`)
Workflow: get_status (kind must be "model"; otherwise open_drawing a model drawing or create_drawing
with kind "model") -> get_model_conventions (specs; call again with `spec` for its part types and
sizes; equipment packages) -> describe_equipment for the nozzles of a package -> read_model ->
preview_model_changes (3D overlay + isometric picture) -> user approval -> apply_changes -> read_model
to verify -> save_drawing when asked. One undo step per apply.
{
  "drawing": "MODEL-200.dwg",
  "create": {
    "equipment": [ { "id": "P-101", "package": "CentrifugalPump", "at": [x, y, z], "rotation"?: deg,
                     "params"?: {"D": 36}, "props"?: {"Type": "P", "Number": "101"} } ],
    "pipes": [ { "id": "L1", "spec": "AS", "size": "4\"", "points": [[x, y, z], ...],
                 "from"?: "T-101:N2", "to"?: "P-101:S1", "lineNumber"?: "4-AS-PW-1001-0-N",
                 "props"?: {}, "groupProps"?: {}, "autoFlange"?: true } ],
    "inline": [ { "id": "V1", "type": "Valve", "match"?: {"ValveBodyType": "GATE"}, "on": "L1",
                  "at": [x, y, z], "spec"?, "size"?, "props"?: {"Code": "HV", "Number": "102"} } ]
  },
  "update": [ { "ref": "P-101" or "#1A3", "props": {..}, "moveBy"?: [dx, dy, dz] } ],
  "delete": [ "HV-102", "#1A3" ]
}
- Coordinates are model units (inches or mm per get_model_conventions.units): x east, y north, z up.
  Equipment "at" is its base/insertion point. Rotation is degrees about z.
- Equipment comes from Plant 3D's equipment packages (describe_equipment shows nozzles and shape
  parameters) or the project's saved templates. The tag follows the 3D tag format (usually
  Type + Number in props). read_model lists each nozzle's port name (S10001, ...), tag (N-1)
  and world position/direction; refer to it as "TAG:S10002", "TAG:N-2" or "TAG:N2".
- Pipes: a centreline through "points"; corners get elbows of the spec (the corner angle must
  exist in the spec, usually 90 or 45), so keep runs orthogonal. With "from"/"to" the first/last
  point snaps to that port and the pipe is connected to it; a flanged port gets a flange
  automatically (autoFlange). Put the first/last point ON the port position from read_model
  (or describe the route from the nozzle outward along its direction). Without from/to the
  ends stay open. "lineNumber" is the full line-number tag in the project format
  (get_model_conventions.tagFormats.P3dLineGroup); it creates or reuses the line group.
- Inline items are spec parts inserted into a pipe: "type" is a part type of the spec (Valve,
  Flange, Reducer, ...), "match" filters the candidates by property (ValveBodyType BALL/GATE/
  CHECK/GLOBE, PressureClass, EndType, Manufacturer ...); the first match is used and the plan
  names it. "at" is the item's centre; it is moved onto the pipe centreline. Plant 3D adds the
  mating flanges and gaskets of a flanged valve itself.
- A pipe with corners becomes several pipe parts (ids L1.1, L1.2, ...); "on": "L1" picks the run
  nearest "at".
- update: props are 3D class properties (read_model.props shows the names); unknown names are
  reported. moveBy only moves equipment or supports; connected pipes are not rerouted.
- delete removes the part; connected pipes stay with an open end.
- From a P&ID: read_pid_for_3d <drawing> lists its equipment (with nozzles), lines (spec, size, size3d,
  from/to, inline valves) and the mapped 3D classes. Give each model item "pid": the P&ID tag (equipment
  "T-101", valve "HV-102", line tag or "#row"); on apply Plant 3D copies the P&ID data onto the part
  (tags, line number, service, mapped properties), which is the P&ID/3D link. One pipe per P&ID line,
  from/to the nozzles that line connects (N-1 on the P&ID = the equipment package nozzle you choose; say
  which in the plan). Items read_pid_for_3d marks as placed3dRow already exist: do not place them again.
- A tag ending in "?" is flagged by Plant 3D as a duplicate in the project (also stale rows after
  a Plant crash: the user runs Audit Project in Project Manager).
- Sizes: "4\"", "1 1/2\"", "100mm". Spec part types and sizes come from get_model_conventions.
""";
}
