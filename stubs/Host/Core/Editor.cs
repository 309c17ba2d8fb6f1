// Stand-in for the CAD host's API (not the real product): the command line and the current view.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, None, Error, Keyword }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptStringOptions(string message)
    {
        public string Message { get; set; } = message;
        public bool AllowSpaces { get; set; }
    }

    public class PromptKeywordOptions(string messageAndKeywords, string globalKeywords)
    {
        public string Message { get; } = messageAndKeywords;
        public string[] Keywords { get; } = globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        public bool AllowNone { get; set; }
    }

    public class ViewTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; } = 40;
        public double Height { get; set; } = 30;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }

    public class Editor
    {
        private ViewTableRecord _view = new();
        internal Editor(Document doc) => Document = doc;
        public Document Document { get; }

        /// <summary>False while a typed command runs.</summary>
        public bool IsQuiescent => !HostLoop.CommandActive;

        public void WriteMessage(string message) { HostLoop.Output.Write(message); HostLoop.Output.Flush(); }

        /// <summary>Prompts, then takes the next typed line; an empty line (Enter) is OK with an empty string.</summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            WriteMessage(options.Message);
            var line = HostLoop.NextLine();
            if (line == null) return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces) line = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return new PromptResult(PromptStatus.OK, line);
        }

        /// <summary>Prompts until a keyword (or its unique start) is typed; an empty line is None when allowed.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                WriteMessage(options.Message);
                var line = HostLoop.NextLine()?.Trim();
                if (line == null) return new PromptResult(PromptStatus.Cancel, "");
                if (line.Length == 0 && options.AllowNone) return new PromptResult(PromptStatus.None, "");
                var hits = options.Keywords.Where(k => k.StartsWith(line, StringComparison.OrdinalIgnoreCase) && line.Length > 0).ToList();
                if (hits.Count == 1) return new PromptResult(PromptStatus.OK, hits[0]);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public ViewTableRecord GetCurrentView() => new()
        {
            CenterPoint = _view.CenterPoint, Width = _view.Width, Height = _view.Height,
            Target = _view.Target, ViewDirection = _view.ViewDirection, ViewTwist = _view.ViewTwist,
        };

        public void SetCurrentView(ViewTableRecord view)
        {
            if (view.Width <= 0 || view.Height <= 0) throw new ArgumentException("The view needs a positive width and height.");
            _view = view;
        }

        public void UpdateScreen() { }
    }
}
