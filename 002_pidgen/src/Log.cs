namespace pidgen;

/// <summary>
/// Everything pidgen says ALSO goes to a file under ~/pidgen/logs/, so a run
/// leaves a legible record of what happened and which errors appeared.
/// </summary>
internal sealed class Log : IDisposable
{
    public static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     "pidgen", "logs");

    private readonly StreamWriter _w;
    public string FilePath { get; }
    public int Errors => ErrorMessages.Count;
    /// <summary>The ERROR lines themselves, in order.</summary>
    public List<string> ErrorMessages { get; } = new();
    /// <summary>Non-fatal noticed supplements (near-miss placements etc.).</summary>
    public List<string> Notes { get; } = new();

    public Log(string name)
    {
        // Creates the folder on first use; a no-op when it already exists.
        Directory.CreateDirectory(Dir);
        FilePath = Path.Combine(Dir, $"{name}.log");
        // append false truncates any earlier log of the same name, so one name keeps only its
        // latest run; AutoFlush keeps the file complete if the host crashes mid-run.
        _w = new StreamWriter(FilePath, append: false) { AutoFlush = true };
        _w.WriteLine($"# {name} {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
    }

    public void Info(string msg, bool echo = true)
    {
        _w.WriteLine(msg);
        // echo to the command line so a driving AI sees them live;
        // the full stream is still in the file
        if (echo)
            Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument
                ?.Editor.WriteMessage("\n" + msg);
    }

    public void Note(string msg)
    {
        Notes.Add(msg);
        // Notes stay out of the command line to keep it for info and errors; they still reach the
        // file.
        Info("NOTE: " + msg, false);
    }

    public void Error(string msg, Exception ex = null)
    {
        // Appends the exception type and message, e.g. "save failed [IOException: disk full]".
        string line = msg + (ex == null ? "" : $" [{ex.GetType().Name}: {ex.Message}]");
        ErrorMessages.Add(line);
        Info("ERROR: " + line);
    }

    public void Dispose()
    {
        // The trailer lets a reader tell a finished run from one cut off early.
        _w.WriteLine($"# done, errors={Errors}");
        _w.Dispose();
    }
}
