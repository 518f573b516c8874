// Stand-in for the ad service that hands the free edition's main window its banner: that service
// is not part of this code and is not rebuilt here. At start it hands the window one plain
// placeholder banner image; the window itself hides the banner for ProFeature.AdFree.
namespace SolriRen.Services;

internal static class AdBannerService
{
    public static void Start(Form1 window)
    {
        using var banner = new Bitmap(728, 90);
        using var font = new Font("Segoe UI", 14f);
        using (Graphics graphics = Graphics.FromImage(banner))
        {
            graphics.Clear(Color.FromArgb(48, 48, 48));
            TextRenderer.DrawText(graphics, "Advertisement", font, new Rectangle(Point.Empty, banner.Size), Color.Gainsboro);
        }
        window.SetAdvertBannerImage(banner);
    }
}
