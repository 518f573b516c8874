using System.Runtime.InteropServices;

namespace SolriRen;

/// <summary>
/// Under Mono's X11 driver a form's Region only clips its painting: the window stays a full
/// rectangle and covers whatever lies below it (for the mini player overlay, the video). This
/// gives the top-level X window the same outline through the X SHAPE extension, so the parts
/// outside the rectangles show the windows underneath, as the Region does on Windows.
/// </summary>
internal static class X11WindowShape
{
    private const int ShapeBounding = 0;
    private const int ShapeSet = 0;
    private const int Unsorted = 0;

    private static IntPtr _display;

    [StructLayout(LayoutKind.Sequential)]
    private struct XRectangle
    {
        public short X;
        public short Y;
        public ushort Width;
        public ushort Height;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);

    [DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(IntPtr display);

    [DllImport("libXext.so.6")]
    private static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int destKind, int xOff, int yOff, XRectangle[] rectangles, int count, int op, int ordering);

    /// <summary>
    /// Shapes the top-level window of a form to the given client rectangles. A Mono form's Handle
    /// is its client window; the shape goes on its parent, the window the window manager frames.
    /// </summary>
    public static void Apply(Form form, IEnumerable<Rectangle> rectangles)
    {
        if (_display == IntPtr.Zero)
            _display = XOpenDisplay(IntPtr.Zero);
        if (_display == IntPtr.Zero)
            return;

        XRectangle[] shape = rectangles
            .Select(r => new XRectangle { X = (short)r.X, Y = (short)r.Y, Width = (ushort)r.Width, Height = (ushort)r.Height })
            .ToArray();
        XQueryTree(_display, form.Handle, out _, out IntPtr parent, out IntPtr children, out _);
        if (children != IntPtr.Zero)
            XFree(children);
        XShapeCombineRectangles(_display, parent, ShapeBounding, 0, 0, shape, shape.Length, ShapeSet, Unsorted);
        XFlush(_display);
    }
}
