// Stand-in for the CAD host's API (not the real product): P&ID styles and tag formats, as held in projSymbolStyle.dwg.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnIDObjects;

namespace Autodesk.ProcessPower.Styles
{
    /// <summary>A named style: the class its objects get, and the block that draws them.</summary>
    public class Style : DBObject
    {
        public string Name { get; internal set; } = "";
        public string ClassName { get; internal set; } = "";
        public ObjectId BlockTableRecord { get; internal set; }
    }

    /// <summary>A symbol: its asset type and its ports, relative to the insertion point at rotation 0 and scale 1.</summary>
    public class SymbolStyle : Style
    {
        internal AssetType AssetType { get; set; } = AssetType.Symbol;
        internal Point3dCollection Ports { get; set; } = new();
    }

    public class OffPageConnectorStyle : SymbolStyle
    {
        internal OffPageConnectorStyle() => AssetType = AssetType.OffPage;
    }

    public class LineStyle : Style
    {
    }

    /// <summary>A label style: a label shows its target's tag, TextHeight high.</summary>
    public class AnnotationStyle : Style
    {
        internal double TextHeight { get; set; } = 0.16;
    }
}

namespace Autodesk.ProcessPower.TagFormats
{
    public class TagFormat : DBObject
    {
        public string Name { get; internal set; } = "";
        public string ClassName { get; internal set; } = "";
        public string FormatString { get; internal set; } = "";
    }
}
