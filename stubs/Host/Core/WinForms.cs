// Stand-in for the one WinForms type the plug-in uses (the Windows desktop runtime is absent here): posts onto the host's main thread.
using Autodesk.AutoCAD.ApplicationServices;

namespace System.Windows.Forms;

public class Control
{
    public void CreateControl() { }

    public IAsyncResult BeginInvoke(Action method)
    {
        var done = new TaskCompletionSource();
        HostLoop.Post(() =>
        {
            try { method(); }
            finally { done.TrySetResult(); }
        });
        return done.Task;
    }
}
