using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace pidgen;

public class App : IExtensionApplication
{
    public void Initialize()
    {
        ApiHost.Start();
        AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\npidgen loaded. AI tools can connect (pipe {ApiHost.PipeName}).");
    }

    public void Terminate() => ApiHost.Stop();
}

/// <summary>
/// Commands are thin wrappers: the real implementation (pidgen.core) is loaded fresh each time, so rebuilding the
/// core DLL takes effect without restarting AutoCAD.
/// </summary>
public class Commands
{
    [CommandMethod("PIDINFO")]
    public void PidInfo() => Run("InfoCommand");

    /// <summary>
    /// The Session flag runs this command in application context, which creating or switching
    /// drawings requires.
    /// </summary>
    [CommandMethod("PIDNEWDWG", CommandFlags.Session)]
    public void PidNewDwg() => Run("NewDrawingCommand");

    [CommandMethod("PIDGEN")]
    public void Pidgen() => Run("DrawCommand");

    [CommandMethod("PIDCLEAR")]
    public void PidClear() => Run("ClearCommand");

    private static void Run(string typeName)
    {
        var ed = AcadApp.DocumentManager.MdiActiveDocument?.Editor;
        Assembly? asm = null;

        try
        {
            asm = CoreLoader.Load();
            var type = asm.GetType("pidgen." + typeName, true);
            // The target type must expose a public static parameterless Run method, since it is
            // invoked with a null instance and no arguments.
            type!.GetMethod("Run")!.Invoke(null, null);
        }
        catch (TargetInvocationException tie)
        {
            // Printing the inner exception shows the core library's own error rather than the
            // reflection wrapper.
            ed?.WriteMessage($"\npidgen error: {tie.InnerException}");
        }
        catch (Exception ex)
        {
            ed?.WriteMessage($"\npidgen error: {ex}");
        }
        finally { CoreLoader.Unload(asm); }
    }
}

/// <summary>Loads pidgen.core.dll from a stream into a new AssemblyLoadContext on every call, so the file isn't locked and a rebuilt DLL is picked up.</summary>
internal static class CoreLoader
{
    public static Assembly Load()
    {
        string dir = Path.GetDirectoryName(typeof(CoreLoader).Assembly.Location)!;
        // The tick count gives each context a distinct name, so every load gets a fresh context.
        string ctxName = "pidgen.core." + DateTime.Now.Ticks;

        // A collectible context is let go (Unload) when its call is done, so the copies of the core
        // assembly do not pile up over a session.
        var ctx = new AssemblyLoadContext(ctxName, isCollectible: true);

        using var fs = File.OpenRead(Path.Combine(dir, "pidgen.core.dll"));

        // Loading from a stream leaves no handle on the DLL file, so it can be rebuilt while
        // AutoCAD runs.
        return ctx.LoadFromStream(fs);
    }

    /// <summary>Starts unloading the context of a finished call; it goes once nothing holds on to it.</summary>
    public static void Unload(Assembly? asm)
    {
        if (asm != null) AssemblyLoadContext.GetLoadContext(asm)?.Unload();
    }

    public static string Handle(string op, string args)
    {
        Assembly? asm = null;
        try
        {
            asm = Load();
            var type = asm.GetType("pidgen.Api", true);

            return (string)type!.GetMethod("Handle")!.Invoke(null, new object[] { op, args })!;
        }
        catch (TargetInvocationException tie)
        {
            // Unwrapping lets callers report the core library's own exception message instead of
            // the reflection wrapper's.
            throw tie.InnerException ?? tie;
        }
        finally { Unload(asm); }
    }
}
