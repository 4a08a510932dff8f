// Stand-in for ScottPlot.WPF's WpfPlot control (ScottPlot.WPF is not served by NuGet here).
// It renders the served ScottPlot Plot to a PNG and paints that bitmap.

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement
{
    public WpfPlot()
    {
        // Redraw at the new size; the plot's layout must match what is shown.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>The plot drawn by this control.</summary>
    public Plot Plot { get; } = new();

    /// <summary>Physical pixels per DIP, so callers can map mouse positions to plot pixels.</summary>
    public float DisplayScale => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Redraws the plot on the next render pass.</summary>
    public void Refresh() => InvalidateVisual();

    // Moving to a screen with another DPI changes the physical pixel size.
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);

        // A transparent fill makes the whole area hit-testable, so MouseMove fires over it.
        dc.DrawRectangle(Brushes.Transparent, null, rect);

        // Render at physical pixels so GetCoordinates sees the same layout the user sees.
        float scale = DisplayScale;
        int width = (int)Math.Round(ActualWidth * scale);
        int height = (int)Math.Round(ActualHeight * scale);
        if (width <= 0 || height <= 0)
            return;

        byte[] png;
        using (var image = Plot.GetImage(width, height))
            png = image.GetImageBytes(ImageFormat.Png);

        dc.DrawImage(Decode(png), rect);
    }

    // Loads PNG bytes into a frozen bitmap that WPF can draw.
    private static BitmapImage Decode(byte[] png)
    {
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(png))
        {
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // read now, so the stream can close
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        return bitmap;
    }
}
