// Stand-in for the CAD host's API (not the real product): 3D tag formats (from the Piping part's classes) and line groups
// found or made from a line-number tag.
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.PnP3dTagUtil;

public static class PnP3dTagFormat
{
    /// <summary>The format string of the class's tag format ("" when it has none).</summary>
    public static string getTagFormatString(string className) => P3d.PipingDlm().GetPnPDatabase().TagFormatOf(className)?.FormatString ?? "";

    /// <summary>The name of the class's tag format (of the class or its nearest base naming one), "" when none.</summary>
    public static string getTagFormatName(string className)
    {
        for (var t = P3d.PipingDlm().GetPnPDatabase().Tables[className]; t != null; t = t.BaseTable)
            if (t.GetTableAttributeValue("TagFormatName") is { Length: > 0 } n) return n;
        return "";
    }

    /// <summary>The P3dLineGroup row with that tag, or a new one whose fields are read from the tag by the format; 0 when the tag does not fit it.</summary>
    public static int findOrCreateNewLineGroup(string lineNumberTag)
    {
        var dlm = P3d.PipingDlm();
        var hit = P3d.Rows(dlm, "P3dLineGroup").FirstOrDefault(r => P3d.SameTag(P3d.Tag(dlm, r.Id), lineNumberTag));
        if (hit != null) return hit.Id;
        var format = getTagFormatString("P3dLineGroup");
        var fields = format.Length == 0 ? new() { ["Tag"] = lineNumberTag } : P3d.TagFields(format, lineNumberTag);
        if (fields == null) return 0;
        int row = dlm.AddRow("P3dLineGroup");
        P3d.Set(dlm, row, fields);
        return row;
    }
}
