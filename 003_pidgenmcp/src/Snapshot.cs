using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace pidgen.mcp;

/// <summary>
/// Pictures of the AutoCAD window pidgen runs in, so the chat can check what it just drew.
///
/// Plant 3D's drawing view is a DirectX surface (class ACADDM_CHILD_DXGI_FLIP_MODE_VIEW_CLASS), and
/// CopyFromScreen only ever sees black for DirectX windows: it grabs the screen buffer.
/// PrintWindow with PW_RENDERFULLCONTENT lets the window draw itself and returns that picture,
/// which is the way to capture DirectX content without changing its size.
/// </summary>
public static class Snapshot
{
    /// <summary>
    /// Only child windows of exactly this class are treated as the drawing view; any other class
    /// falls back to capturing the whole window.
    /// </summary>
    private const string ViewClass = "ACADDM_CHILD_DXGI_FLIP_MODE_VIEW_CLASS";

    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int n);

    /// <summary>
    /// Field order must match the Win32 RECT layout (left, top, right, bottom), since GetWindowRect
    /// fills it by position.
    /// </summary>
    private struct RECT { public int L, T, R, B; }
    private delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>Captures the drawing view (not the whole window: ribbon, panels and command line are left out). Returns PNG bytes.</summary>
    public static (byte[]? Png, string? Error) PlantView(int processId, int maxWidth = 1400)
    {
        IntPtr top;
        try { top = Process.GetProcessById(processId).MainWindowHandle; }
        catch { return (null, "Plant 3D's window was not found."); }
        if (top == IntPtr.Zero) return (null, "Plant 3D's window was not found.");
        // A minimized window reports a tiny or off-screen rectangle, so capturing it would give no
        // usable picture.
        if (IsIconic(top)) return (null, "Plant 3D is minimized, so no picture could be taken. Restore its window to get pictures.");

        // Must run before GetWindowRect, otherwise on a scaled display the rectangles are in
        // scaled units and the crop misses the view. It affects the whole process, not just this
        // call.
        SetProcessDPIAware();            // capture in real pixels, not scaled for a high-DPI display

        GetWindowRect(top, out var w);
        var v = FindView(top) ?? w;      // fall back to the whole window

        // Sized from the top-level window because PrintWindow draws the whole window; the view is
        // cut out afterwards.
        using var full = new Bitmap(w.R - w.L, w.B - w.T, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(full))
        {
            var hdc = g.GetHdc();
            try
            {
            // 2 = PW_RENDERFULLCONTENT: also captures DirectX/Direct2D swap-chain content.
            if (!PrintWindow(top, hdc, 0x2)) return (null, "Windows refused to capture Plant 3D's window.");
            }
            finally { g.ReleaseHdc(hdc); }
        }

        // The view rectangle, clipped to the captured image, cut out of it.
        var crop = Rectangle.Intersect(new Rectangle(v.L - w.L, v.T - w.T, v.R - v.L, v.B - v.T),
                                       new Rectangle(0, 0, full.Width, full.Height));
        // Also catches an empty intersection, when the view rectangle lies outside the captured
        // window.
        if (crop.Width < 50 || crop.Height < 50) return (null, "Plant 3D's drawing view is too small to capture.");

        // Only ever shrinks: a 2800-pixel-wide view with maxWidth 1400 gives scale 0.5, while an
        // 800-pixel view stays at 1.0.
        var scale = Math.Min(1.0, (double)maxWidth / crop.Width);
        // Truncating to int can lose a pixel; with the 50-pixel minimum the result is never
        // zero-sized for sensible maxWidth values.
        using var img = new Bitmap((int)(crop.Width * scale), (int)(crop.Height * scale));
        using (var g = Graphics.FromImage(img))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(full, new Rectangle(0, 0, img.Width, img.Height), crop, GraphicsUnit.Pixel);
        }
        using var ms = new MemoryStream();
        img.Save(ms, ImageFormat.Png);
        return (ms.ToArray(), null);
    }

    /// <summary>
    /// Picks the largest visible view when several exist, such as split viewports; returns null
    /// when none match.
    /// </summary>
    private static RECT? FindView(IntPtr top)
    {
        RECT? best = null;
        long bestArea = 0;
        EnumChildWindows(top, (h, _) =>
        {
            var sb = new StringBuilder(64);
            GetClassName(h, sb, sb.Capacity);
            if (sb.ToString() == ViewClass && IsWindowVisible(h) && GetWindowRect(h, out var r))
            {
                // Computed in long so large multi-monitor rectangles cannot overflow int.
                long a = (long)(r.R - r.L) * (r.B - r.T);
                if (a > bestArea) { bestArea = a; best = r; }
            }
            // Returning true keeps the enumeration going so every child window is compared.
            return true;
        }, IntPtr.Zero);
        return best;
    }
}
