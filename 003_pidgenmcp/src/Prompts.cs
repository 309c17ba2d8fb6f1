/*
 * Supplies MCP prompt templates: each static method marked McpServerPrompt returns fixed
 * instruction text, and some splice in caller arguments by plain concatenation or interpolation.
 * The Description attributes give the text a client shows for each prompt and parameter. The
 * returned text names pidgen tools in the order the model should call them, with a preview and the
 * user's approval before anything is applied. The methods share no state, and none depends on
 * another being called first.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace pidgen.mcp;

/// <summary>
/// Prompts: ready-made, multi-step tasks for this project that clients show to the user
/// (e.g. Claude Desktop's prompt list or Claude Code's "/" commands).
/// Each one is plain text: it tells the model which pidgen tools to use and what to
/// confirm first, so changes go through preview and human approval.
/// </summary>
[McpServerPromptType]
public static class Prompts
{
    /// <summary>
    /// Takes no arguments, so the text is always the same; the model reports through check_drawing
    /// and stops at an offered preview.
    /// </summary>
    [McpServerPrompt(Name = "check_pid", Title = "Check this P&ID")]
    [Description("Checks the active P&ID for open line ends, untagged or duplicate items, spec breaks and more, and proposes fixes.")]
    public static string CheckPid() =>
        "Check the active P&ID drawing in Plant 3D with check_drawing. Summarise the issues by severity in a " +
        "short table (number, what, where), referring to the numbered marks in Plant 3D. Then suggest fixes for " +
        "the ones you can fix safely, and offer to preview them as one change set. Do not apply anything without my approval.";

    /// <summary>
    /// The sketch is not a parameter; the text expects the user to attach it in the chat. The
    /// drawing value is inserted verbatim, so whatever name the client passes is what the model is
    /// told to draw into. The steps run in a fixed order: list, clarify, map with get_conventions,
    /// lay out, call preview_changes, then compare the picture with the sketch.
    /// </summary>
    [McpServerPrompt(Name = "sketch_to_pid", Title = "Sketch to P&ID")]
    [Description("Turns an attached sketch, photo or screenshot of a P&ID into a drawing, previewed for approval.")]
    public static string SketchToPid(
        [Description("Drawing to draw into, e.g. PID-200 (created if it does not exist, after asking).")] string drawing) =>
        "I am attaching a sketch, photo or screenshot of a P&ID. Recreate it in the Plant 3D drawing " + drawing + ". " +
        "First list what you see (equipment, valves, instruments, lines with sizes and line numbers, and any text you " +
        "could not read) and ask me about anything unclear. Then map each item to this project's symbol styles and tag " +
        "formats (get_conventions), lay it out cleanly on the sheet keeping the sketch's arrangement and flow direction, " +
        "and call preview_changes. Compare the preview picture with my sketch and fix differences before showing me the plan.";

    /// <summary>
    /// Constant text; the gaps named at the end are the fields the model should check in each
    /// exported list.
    /// </summary>
    [McpServerPrompt(Name = "pid_lists", Title = "Line, valve and equipment lists")]
    [Description("Exports the drawing's equipment, line, valve and instrument lists to Excel.")]
    public static string PidLists() =>
        "Export the equipment, line, valve and instrument lists of the active P&ID with export_lists, " +
        "then show me a short summary per list and point out gaps (missing sizes, specs, services or line numbers).";

    /// <summary>
    /// The edit is free text, so the model must turn it into matching rules itself. Asking for one
    /// change set keeps the whole edit a single undo step, and partly matching objects are reported
    /// rather than changed.
    /// </summary>
    [McpServerPrompt(Name = "bulk_edit", Title = "Bulk edit")]
    [Description("Applies one rule to many items, e.g. renumber lines or change a spec, as one previewed change.")]
    public static string BulkEdit(
        [Description("The edit, e.g. \"renumber lines 3001-3005 to 4001-4005\" or \"change every CS150 line to SS300\".")] string edit) =>
        "Bulk edit in the active P&ID: " + edit + ". Read the drawing, list every object that matches with its current and new " +
        "values, and preview all of it as one change set (so it is one undo step). Tell me about anything that matches only partly.";

    /// <summary>
    /// The title is optional. When it is null the ternary adds an empty string, so the text reads
    /// "create a review session with the exported DWG". With the title "Rev B" it reads "create a
    /// review session titled "Rev B" with the exported DWG". The single retry covers Kord skipping
    /// a file the shared folder has not finished uploading.
    /// </summary>
    [McpServerPrompt(Name = "send_for_review", Title = "Send for review in Kord")]
    [Description("Saves the drawing, exports it to the Kord-linked shared folder and opens a Kord review session.")]
    public static string SendForReview(
        [Description("Local folder that syncs to the Kord-linked shared drive (e.g. an Egnyte Desktop folder).")] string folder,
        [Description("Review session title.")] string? title = null) =>
        "Send the active P&ID for review: ask me before saving it (save_drawing), then export it with export_dwg to " + folder +
        ". Then use the Kord connector: find the Kord folder linked to that shared folder, and create a review session " +
        (title != null ? "titled \"" + title + "\" " : "") +
        "with the exported DWG (retry once after ~30 seconds if Kord reports it skipped because the sync is still uploading). " +
        "Ask me who should review it, and give me the session link.";

    /// <summary>
    /// Only the first segment is interpolated; the rest are plain literals joined to it. The tool
    /// order matters: conventions and describe_equipment limit choices to what exists in the
    /// project, "pid" references link parts to P&amp;ID data, apply_changes waits for approval, and
    /// a final read_model checks that every port is connected.
    /// </summary>
    [McpServerPrompt(Name = "build_3d_model", Title = "Build a 3D model")]
    [Description("Places equipment and routes piping in a 3D model drawing from a description or a P&ID, previewed for approval.")]
    public static string Build3dModel(
        [Description("3D model drawing to work in, e.g. MODEL-200 (created with create_drawing kind \"model\" if it does not exist, after asking).")] string drawing,
        [Description("What to build, e.g. \"tank T-101 feeding pump P-101 through a 4 inch AS line with a gate valve\", or \"the equipment and lines of P&ID PID-200\".")] string scope) =>
        $"Build this in the Plant 3D model drawing {drawing}: {scope}. " +
        "Start with get_status and get_model_conventions (then again with the spec you will use, and describe_equipment for each equipment package) " +
        "so you only use specs, sizes, part types and packages that exist in this project. " +
        "If the scope refers to a P&ID, call read_pid_for_3d for it: it lists the equipment with nozzles, the lines with spec, size and the 3D equivalent size, " +
        "the inline valves and the 3D classes each P&ID class maps to, and which items are already placed. " +
        "Give every model item a \"pid\" reference (equipment tag, valve tag, line #row) so Plant 3D copies the P&ID data onto the 3D parts and links them. " +
        "Then read_model, plan a tidy orthogonal layout (equipment a few feet apart, pipes leaving nozzles along their direction, 90 degree corners), and call preview_model_changes. " +
        "Check the picture, fix overlaps or pipes through equipment, then show me the plan and wait for my approval before apply_changes. " +
        "After applying, read_model and confirm every port is connected.";

    /// <summary>
    /// The session link or id is passed through unchanged. Resolving comments in Kord comes last
    /// and needs another confirmation, after the change has been approved, applied and saved.
    /// </summary>
    [McpServerPrompt(Name = "apply_review_comments", Title = "Apply Kord review comments")]
    [Description("Reads open comments from a Kord review session and turns them into a previewed P&ID change.")]
    public static string ApplyReviewComments(
        [Description("Kord review session link or id.")] string session) =>
        "Read the open comments of the Kord review session " + session + ". For each one, say which P&ID object it refers to " +
        "(match tags and positions with read_drawing) and what change it asks for. Preview the changes you can make as one change set " +
        "and list the comments you cannot act on. After I approve and the change is applied and saved, ask me before resolving the " +
        "addressed comments in Kord.";
}
