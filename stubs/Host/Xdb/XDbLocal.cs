// Stand-in for the CAD host's API (not the real product): how the external-data references reach the project's own rows.
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.DataObjects;

internal static class XDbLocal
{
    static PnPDatabase Db(PnPXDbReferenceManager xman) =>
        xman?.Database ?? throw new InvalidOperationException("The external-data references belong to no project database.");

    /// <summary>Property values of a row as the project reports them (a Tag is the computed tag).</summary>
    internal static List<string> Values(PnPXDbReferenceManager xman, int rowId, StringCollection names)
    {
        var db = Db(xman);
        var row = db.Row(rowId);
        return names.Cast<string>().Select(n => db.Value(row, n)).ToList();
    }

    /// <summary>Ids of the project's rows of a class and of the classes derived from it.</summary>
    internal static List<int> RowIds(PnPXDbReferenceManager xman, string className)
    {
        var db = Db(xman);
        db.Sync();
        return db.Rows.Values.Where(r => db.Tables[r.Class]?.IsKindOf(className) == true).Select(r => r.Id).ToList();
    }

    internal static PnPTableRow Row(PnPDatabase db, string table, int id) =>
        db.Tables[table]?.Select("PnPID=" + id).FirstOrDefault() as PnPTableRow;

    internal static int RowId(PnPRow row) => row.RowId;

    internal static void Set(PnPTableRow row, string column, string value) => row[column] = value;
}
