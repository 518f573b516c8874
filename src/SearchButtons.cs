using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// Circular browse button; both clicks and painting are limited to the centred circle.
/// </summary>
public class BrowseButton : Control
{
    private bool _isHovering = false;

    public BrowseButton()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw, true);

        // Forçamos o tamanho quadrado
        this.Width = 75;
        this.Height = 75;

        this.BackColor = Color.Transparent;
        this.Cursor = Cursors.Hand;

        // Clicks outside the circle fall through to whatever is behind the button.
        UpdateHitRegion(); // 🔹 aplica área clicável circular

        // Eventos para hover
        this.MouseEnter += (s, e) => { _isHovering = true; Invalidate(); };
        this.MouseLeave += (s, e) => { _isHovering = false; Invalidate(); };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateHitRegion();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateHitRegion();
    }

    /// <summary>
    /// Uses the largest circle that fits, centred in a non-square control, e.g. 75x90 gives
    /// diameter 75 at y 7.
    /// </summary>
    private void UpdateHitRegion()
    {
        if (Width <= 0 || Height <= 0) return;

        int diameter = Math.Min(Width, Height);
        int x = (Width - diameter) / 2;
        int y = (Height - diameter) / 2;

        using (var path = new GraphicsPath())
        {
            path.AddEllipse(new Rectangle(x, y, diameter, diameter));
            var oldRegion = this.Region;
            this.Region = new Region(path);
            // The old region is disposed only after the new one is assigned, so the control never
            // holds a disposed region.
            oldRegion?.Dispose();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int width = this.Width;
        int height = this.Height;

        // Círculo externo
        int diameter = Math.Min(width, height);
        int borderThickness = 6;
        int offsetX = (width - diameter) / 2;
        int offsetY = (height - diameter) / 2;

        using (Pen borderPen = new Pen(_isHovering ? Color.White : Color.FromArgb(113, 113, 113), borderThickness))
        {
            // The pen straddles its path, so insetting by half the thickness keeps the 6 px ring
            // inside the clip circle.
            Rectangle borderRect = new Rectangle(offsetX + borderThickness / 2,
                                                 offsetY + borderThickness / 2,
                                                 diameter - borderThickness,
                                                 diameter - borderThickness);
            g.DrawEllipse(borderPen, borderRect);
        }

        // Círculo interno com gradiente preto → cinza
        Rectangle innerRect = new Rectangle(offsetX + borderThickness,
                                            offsetY + borderThickness,
                                            diameter - borderThickness * 2,
                                            diameter - borderThickness * 2);

        using (LinearGradientBrush innerBrush = new LinearGradientBrush(
                innerRect,
                Color.FromArgb(6, 6, 6),       // topo
                Color.FromArgb(92, 92, 92),    // fundo
                LinearGradientMode.Vertical))
        {
            g.FillEllipse(innerBrush, innerRect);
        }

        // Desenho do ícone de pasta
        int iconWidth = 32;
        int iconHeight = 28;
        float iconX = (width - iconWidth) / 2f;
        float iconY = (height - iconHeight) / 2f - 2;

        // Parte de cima da pasta (retângulo fino)
        using (Pen outlinePen = new Pen(Color.FromArgb(83, 177, 238), 3f))
        {
            RectangleF upperPlate = new RectangleF(iconX, iconY, iconWidth, iconHeight);
            g.DrawRectangle(outlinePen, upperPlate.X, upperPlate.Y, upperPlate.Width, upperPlate.Height);
        }

        // Definindo a altura total do paralelogramo
        float parallelogramHeight = iconHeight * 0.8f; // altura total que você quer
        float parallelogramWidth = iconWidth;
        float slantAngle = 70f;

        float bottomMargin = 4f;

        // Calcula o incremento X necessário para a altura desejada
        float topXIncrement = parallelogramHeight / (float)Math.Tan(slantAngle * Math.PI / 180.0);

        // Desenha paralelogramo conectado com o retângulo
        PointF bottomLeft = new PointF(iconX + bottomMargin, iconY + iconHeight);
        PointF bottomRight = new PointF(iconX + bottomMargin + parallelogramWidth, iconY + iconHeight);
        PointF topRight = new PointF(iconX + bottomMargin + parallelogramWidth + topXIncrement, iconY + iconHeight - parallelogramHeight);
        PointF topLeft = new PointF(iconX + bottomMargin + topXIncrement, iconY + iconHeight - parallelogramHeight);

        using (SolidBrush topBrush = new SolidBrush(Color.FromArgb(83, 177, 238)))
        {
            using (GraphicsPath topPath = new GraphicsPath())
            {
                topPath.AddPolygon(new PointF[] { bottomLeft, bottomRight, topRight, topLeft });
                g.FillPath(topBrush, topPath);
            }
        }

        // Calcular o centro do paralelogramo
        float centerX = (bottomLeft.X + topRight.X) / 2f;
        float centerY = (bottomLeft.Y + topRight.Y) / 2f;

// Metade da altura do paralelogramo
float smallerParallelogramHeightHalf = parallelogramHeight * 0.8f / 2f;


        using (Pen linePen = new Pen(Color.FromArgb(55, 55, 55), 3f))
        {
            // Salva o estado atual do Graphics para transformações
            var state = g.Save();

            // Translada o eixo de desenho para o centro da linha
            g.TranslateTransform(centerX, centerY);

            // Rotaciona a linha em 20 graus ao redor do centro
            g.RotateTransform(20f); // ajuste o ângulo como quiser

            // Desenha a linha vertical centrada no ponto (0,0) após translação
            g.DrawLine(linePen, 0, 0 - smallerParallelogramHeightHalf, 0, 0 + smallerParallelogramHeightHalf);

            // Restaura o estado original do Graphics
            g.Restore(state);

            // Desenha a outra linha normalmente
            g.DrawLine(linePen, centerX - smallerParallelogramHeightHalf, centerY, centerX + smallerParallelogramHeightHalf, centerY);
        }
    }
}

/// <summary>
/// Botão de limpar. Herda de SearchButton; o ícone é trocado por um X.
/// </summary>
public sealed class ClearSearchButton : SearchButton
{
    public ClearSearchButton()
    {
        IsActive = true; // Nunca fica desabilitado
        TabStop = false;
    }

    protected override bool DrawsGlass => false;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); // Desenha o círculo de fundo (herdado)

        int diameter = Math.Min(Width, Height);
        if (diameter <= 0) return;

        // Scale is relative to the 75 px default button, so a 37 px button gets about 0.49.
        float s = diameter / 75f; // fator de escala

        // The minimum values keep the X legible when the scale makes it tiny.
        float pad = Math.Max(6, 16 * s); // espaçamento interno
        float thick = Math.Max(3.5f, 8 * s);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using (Pen pen = new Pen(Color.FromArgb(235, 55, 55), thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            e.Graphics.DrawLine(pen, pad, pad, Width - pad, Height - pad);
            e.Graphics.DrawLine(pen, Width - pad, pad, pad, Height - pad);
        }
    }
}
