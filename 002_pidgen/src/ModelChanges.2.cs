using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace pidgen
{
    /// <summary>
    /// The change-set format for an existing drawing: one JSON file with
    /// additions (a "create" layout), property updates to existing parts and
    /// deletions.
    /// </summary>
    public sealed class ModelChangeSet
    {
        /// <summary>
        /// Drawing the set is meant for, as written in the file.
        /// </summary>
        public string Drawing { get; set; }
        /// <summary>
        /// Defaults keep a file that omits a section readable as empty lists, though an explicit
        /// null still arrives as null.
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
        /// True when nothing is to be added.
        /// </summary>
        public bool IsEmpty => Equipment.Count + Pipes.Count + Inline.Count == 0;
    }

    /// <summary>Equipment added to an existing drawing; "id" is the ref new
    /// pipes may use.  Package names the equipment type to load; params are
    /// its parameter values.</summary>
    public sealed class ModelEquipment
    {
        /// <summary>
        /// Key pipes use in "from"/"to"; matched case-insensitively when pipes are previewed.
        /// </summary>
        public string Id { get; set; }
        public string Package { get; set; }
        /// <summary>
        /// X, Y, Z; fewer than three values leaves the equipment unplaced.
        /// </summary>
        public double[] At { get; set; }
        /// <summary>
        /// Degrees about Z; converted to radians when applied.
        /// </summary>
        public double Rotation { get; set; }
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
        /// <summary>
        /// Nominal size text, parsed in the project's unit system.
        /// </summary>
        public string Size { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        /// <summary>
        /// Vertices as X, Y, Z triples in order; resolved "from"/"to" ports replace the first and
        /// last.
        /// </summary>
        public List<double[]> Points { get; set; } = new List<double[]>();
        public string LineNumber { get; set; }
        public string Pid { get; set; }
        public Dictionary<string, string> GroupProps { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
        public bool AutoFlange { get; set; } = true;
    }

    /// <summary>A component inserted on an existing pipe at a point.</summary>
    public sealed class ModelInline
    {
        public string Id { get; set; }
        public string Type { get; set; } = "Valve";    // a ComponentClass name
        public string Spec { get; set; }
        /// <summary>
        /// Nominal size; when absent or unparseable a four inch bore is assumed for the preview.
        /// </summary>
        public string Size { get; set; }
        /// <summary>
        /// Handle of the pipe the component goes on.
        /// </summary>
        public string On { get; set; }                 // host pipe handle
        /// <summary>
        /// X, Y, Z of the insertion point; fewer than three values skips it.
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
        /// Tag or handle of the existing part.
        /// </summary>
        public string Ref { get; set; }
        /// <summary>
        /// Displacement X, Y, Z applied to the whole part; ignored with fewer than three values.
        /// </summary>
        public double[] MoveBy { get; set; }
        public Dictionary<string, string> Props { get; set; } = new Dictionary<string, string>();
    }
}
