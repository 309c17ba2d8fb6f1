namespace pidgen;

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnIDObjects;

/// <summary>Off-page connectors: list them, describe one, and link or unlink pairs of them, which may sit in different drawings of the project.</summary>
internal static class OffPage
{
    /// <summary>An off-page connector as List and Describe report it: its data-links row, drawing, handle, Description and ConnectorNumber, and the connector it is linked to, if any.</summary>
    public sealed class Info
    {
        public int Row { get; set; }
        public string? Drawing { get; set; }
        public string? Handle { get; set; }
        public string? Description { get; set; }
        public string? ConnectorNumber { get; set; }
        public bool Linked { get; set; }
        public Link? LinkedTo { get; set; }
    }

    /// <summary>The connector at the other end of a link: its row, drawing and handle.</summary>
    public sealed class Link
    {
        public int Row { get; set; }
        public string? Drawing { get; set; }
        public string? Handle { get; set; }
    }

    private static PpObjectId Pp(DataLinksManager dlm, int row)
    {
        var ids = dlm.FindAcPpObjectIds(row);
        if (ids.Count == 0)
            throw new ApiException("Row " + row + " has no drawing object.");
        // When several drawing objects share the row, the first is used.
        return ids.First!.Value;
    }

    private static ObjectId Oid(DataLinksManager dlm, int row)
    {
        var p = Pp(dlm, row);
        var db = dlm.GetDrawing(p.DwgId);
        // When GetDrawing returns no database, the object id is made without one.
        return db == null ? dlm.MakeAcDbObjectId(p) : dlm.MakeAcDbObjectId(p, db);
    }

    /// <summary>
    /// Asks by row first, then by the drawing object's id. Errors from either lookup count as not
    /// connected, and other stays 0 when false is returned.
    /// </summary>
    private static bool Connected(DataLinksManager dlm, OffpageConnectionManager opc, int row, out int other)
    {
        other = 0;
        try { if (opc.IsConnected(row)) { other = opc.GetConnectedRowId(row); return true; } }
        catch { }
        try
        {
            var id = Oid(dlm, row);
            if (!id.IsNull && opc.IsConnected(id)) { other = opc.GetConnectedRowId(id); return true; }
        }
        catch { }
        return false;
    }

    /// <summary>True when the row is an off-page connector.</summary>
    public static bool IsConnector(DataLinksManager dlm, int row)
    {
        // Any error from the class-name lookup, such as a row that does not exist, counts as not a
        // connector.
        try { return dlm.GetObjectClassname(row).Equals("OffPageConnector", System.StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static List<Info> List(DataLinksManager dlm)
    {
        var names = DrawingNames(dlm);
        var opc = new OffpageConnectionManager(dlm);
        var result = new List<Info>();
        // Only drawings registered in the project's PnId part are scanned. A drawing whose query
        // throws is skipped and does not stop the listing.
        foreach (var (drawing, _) in names)
        {
            PnPRowIdArray rows;
            try { rows = dlm.SelectAcPpRowIds(drawing, "OffPageConnector"); } catch { continue; }
            foreach (int row in rows) result.Add(Describe(dlm, opc, row, names));
        }
        // Sorted by drawing name and then by row, so output is stable across runs.
        return result.OrderBy(i => i.Drawing).ThenBy(i => i.Row).ToList();
    }

    /// <summary>A single off-page connector's row, drawing, Description/ConnectorNumber and link state, for DESCRIBE.</summary>
    public static OffPage.Info Describe(DataLinksManager dlm, int row)
        => Describe(dlm, new OffpageConnectionManager(dlm), row, DrawingNames(dlm));

    private static OffPage.Info Describe(DataLinksManager dlm, OffpageConnectionManager opc, int row, Dictionary<int, string> names)
    {
        var info = new OffPage.Info { Row = row };

        Locate(dlm, row, names, out string? drawing, out string? handle);
        info.Drawing = drawing;
        info.Handle = handle;

        try
        {
            var c = dlm.GetProperties(row, new StringCollection { "Description", "ConnectorNumber" }, true);
            // The two values are read by position and kept only when both come back.
            if (c.Count == 2)
            {
                info.Description = NullIfEmpty(c[0]);
                info.ConnectorNumber = NullIfEmpty(c[1]);
            }
        }
        catch { }

        // A failed link lookup leaves the connector reported as unlinked, not as an error.
        try
        {
            if (Connected(dlm, opc, row, out int other))
            {
                info.Linked = true;
                Locate(dlm, other, names, out string? otherDrawing, out string? otherHandle);
                info.LinkedTo = new OffPage.Link { Row = other, Drawing = otherDrawing, Handle = otherHandle };
            }
        }
        catch { }
        return info;
    }

    /// <summary>Link two connector rows, which may live in different drawings. An existing connection on either end is removed first.</summary>
    public static void Connect(DataLinksManager dlm, int row, int otherRow)
    {
        // Only otherRow is checked here; row is loaded without the same check.
        if (!IsConnector(dlm, otherRow))
            throw new ApiException("Row " + otherRow + " is not an off-page connector.");

        var opc = new OffpageConnectionManager(dlm);
        var idMain = Oid(dlm, row);
        var idOther = Oid(dlm, otherRow);
        // Both objects are resolved before any existing link is removed, so a load failure leaves
        // the current links as they are.
        if (idMain.IsNull || idOther.IsNull)
            throw new ApiException("Could not load the connector objects for rows " + row + " and " + otherRow + ".");

        // Existing links on either end are removed before linking. A connector's previous partner
        // is left unlinked.
        if (Connected(dlm, opc, row, out _)) opc.Disconnect(idMain);
        if (Connected(dlm, opc, otherRow, out _)) opc.Disconnect(idOther);
        opc.Connect(idMain, idOther);
        // The result is read back because Connect itself may not signal a failure.
        if (!opc.IsConnected(idMain))
            throw new ApiException("Plant 3D did not link connector rows " + row + " and " + otherRow + ".");
    }

    /// <summary>Disconnect a connector row; a no-op when unconnected.</summary>
    public static void Disconnect(DataLinksManager dlm, int row)
    {
        var opc = new OffpageConnectionManager(dlm);
        if (Connected(dlm, opc, row, out _)) opc.Disconnect(Oid(dlm, row));
    }

    /// <summary>The data-links row of the connector linked to the given row, or null when there is none or the lookup fails.</summary>
    public static int? LinkedRow(DataLinksManager dlm, int row)
    {
        try
        {
            var opc = new OffpageConnectionManager(dlm);
            return Connected(dlm, opc, row, out int other) ? other : null;
        }
        catch { return null; }
    }

    /// <summary>The project's P&amp;ID drawings, as data-links drawing id to file name.</summary>
    private static Dictionary<int, string> DrawingNames(DataLinksManager dlm)
    {
        var result = new Dictionary<int, string>();
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.ProjectPart("PnId");
        if (project == null)
            return result;
        foreach (var file in project.GetPnPDrawingFiles())
        {
            try
            {
                int drawing = dlm.GetDrawingId(file.DrawingGuid);
                // Only positive drawing ids are recorded; a guid that fails to resolve is skipped.
                if (drawing > 0)
                    result[drawing] = file.Name;
            }
            catch { }
        }
        return result;
    }

    private static void Locate(DataLinksManager dlm, int row, Dictionary<int, string> names,
        out string? drawing, out string? handle)
    {
        drawing = null;
        handle = null;
        try
        {
            var ids = dlm.FindAcPpObjectIds(row);
            if (ids.Count == 0)
                return;
            var id = ids.First!.Value;
            // Example: handle 255 prints as "#FF".
            handle = "#" + id.dbHandle.ToString("X");
            // A drawing outside the project's list is shown by its id, for example "drawing 7".
            drawing = names.TryGetValue(id.DwgId, out string? name) ? name : "drawing " + id.DwgId;
        }
        catch { }
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
