// Stand-in for the CAD host's API (not the real product): transient (preview) graphics kept in a list.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface;

public enum TransientDrawingMode { DirectTopmost }

public class TransientManager
{
    public static TransientManager CurrentTransientManager { get; } = new();

    /// <summary>What is shown now, in the order it was added.</summary>
    internal List<Entity> Shown { get; } = new();

    public bool AddTransient(Entity entity, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
    {
        if (!entity.ObjectId.IsNull) throw new ArgumentException("Transient graphics must not be database objects.");
        Shown.Add(entity);
        return true;
    }

    public bool EraseTransient(Entity entity, IntegerCollection viewportNumbers) => Shown.Remove(entity);
}
