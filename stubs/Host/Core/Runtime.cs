// Stand-in for the CAD host's API (not the real product): plug-in entry points and command registration.
namespace Autodesk.AutoCAD.Runtime;

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

[Flags]
public enum CommandFlags { Modal = 0, Session = 1 }

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute(string globalName, CommandFlags flags = CommandFlags.Modal) : Attribute
{
    public string GlobalName { get; } = globalName;
    public CommandFlags Flags { get; } = flags;
}
