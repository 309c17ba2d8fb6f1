// Stand-in for the CAD host program (not the real product): starts with a blank document, opens the project named on
// the command line, loads pidgen.dll from its own folder the way the host loads a plug-in, and runs the main-thread
// loop for typed commands (standard input) and for the work the plug-in posts from its pipe.
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace PlantHost;

public static class Host
{
    private static readonly Dictionary<string, (object target, MethodInfo method)> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly CancellationTokenSource Quit = new();

    public static int Main(string[] args)
    {
        try { Boot(args.FirstOrDefault()); }
        catch (System.Exception ex)
        {
            Console.Error.WriteLine("acad: " + ex.Message);
            return 1;
        }
        HostLoop.Output.Write("\nCommand: ");
        new Thread(() =>
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null) HostLoop.Type(line);
            // Without more input the host keeps serving the plug-in's pipe until it is stopped.
            HostLoop.EndInput();
        }) { IsBackground = true, Name = "stdin" }.Start();
        HostLoop.Run(Quit.Token);
        foreach (var app in Apps) app.Terminate();
        return 0;
    }

    private static readonly List<IExtensionApplication> Apps = new();

    /// <summary>Blank document, project, plug-in: what the host does before the first command.</summary>
    public static void Boot(string? projectFolder)
    {
        if (Application.DocumentManager.Count == 0)
            ((AcadApplication)Application.AcadApplication).Documents.Add();
        if (!string.IsNullOrEmpty(projectFolder))
        {
            var xml = Directory.Exists(projectFolder) ? Path.Combine(projectFolder, "Project.xml") : projectFolder;
            if (!File.Exists(xml)) throw new FileNotFoundException("Project not found: " + xml);
            Autodesk.ProcessPower.ProjectManagerUI.Commands.OpenProjectFileNoPrompt(Path.GetFullPath(xml));
        }
        HostLoop.CommandRunner = RunCommand;
        if (Commands.Count > 0) return;
        var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "pidgen.dll"));
        foreach (var type in plugin.GetTypes())
        {
            if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var app = (IExtensionApplication)Activator.CreateInstance(type)!;
                Apps.Add(app);
                app.Initialize();
            }
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>())
                    Commands[a.GlobalName] = (m.IsStatic ? null! : Activator.CreateInstance(type)!, m);
        }
    }

    /// <summary>One typed command line, on the main thread.</summary>
    public static void RunCommand(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        var name = words[0].TrimStart('_', '.');
        HostLoop.CommandActive = true;
        try
        {
            if (Commands.TryGetValue(name, out var c)) c.method.Invoke(c.target, null);
            else if (name.Equals("ZOOM", StringComparison.OrdinalIgnoreCase)) ZoomExtents();
            else if (name.Equals("QUIT", StringComparison.OrdinalIgnoreCase) || name.Equals("EXIT", StringComparison.OrdinalIgnoreCase)) Quit.Cancel();
            else HostLoop.Output.Write($"\nUnknown command \"{name.ToUpperInvariant()}\".");
        }
        finally { HostLoop.CommandActive = false; }
        HostLoop.Output.Write("\nCommand: ");
        HostLoop.Output.Flush();
    }

    /// <summary>ZOOM Extents: the view fits everything in model space.</summary>
    private static void ZoomExtents()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ext = new Extents3d();
        var any = false;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                try { ext.AddExtents(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents); any = true; }
                catch (System.Exception) { }
        }
        if (!any) return;
        var view = doc.Editor.GetCurrentView();
        view.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
        view.Width = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1e-6);
        view.Height = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1e-6);
        doc.Editor.SetCurrentView(view);
    }
}
