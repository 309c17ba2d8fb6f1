// Stand-in for the CAD host's API (not the real product): units of nominal sizes.
namespace Autodesk.ProcessPower.PnP3dDataLinkManager;

public enum Units { English, Metric }
