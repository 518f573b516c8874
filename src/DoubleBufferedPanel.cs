namespace SolriRen;

/// <summary>
/// Panel that paints through a back buffer and repaints whole on every resize, so the gradient
/// bands drawn in its Paint handlers neither flicker nor smear.
/// </summary>
public sealed class DoubleBufferedPanel : Panel
{
    public DoubleBufferedPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
}
