// Stand-in for the CAD host's API (not the real product): the managed project-object types. They exist only so that the
// using aliases in ClearCommand.cs and Checker.cs resolve; nothing calls them.
namespace PnP3dObjectsMgd.ProjectObject.ProjectParts
{
    public class ProjectPart { }
}

namespace PnP3dObjectsMgd.ProjectObject.Base
{
    public class MgdPath { }
}

namespace PnP3dObjectsMgd.ProjectObject.Equipment
{
    public class AbstractEquipment { }
    public class AbstractProcessingEquipment : AbstractEquipment { }
    public class AbstractValveInstrument : AbstractEquipment { }
}

namespace PnP3dObjectsMgd.ProjectObject.Line
{
    public class Line { }
}
