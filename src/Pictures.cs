/*
 * Holds one board item, which is either an image loaded from bytes or a text note, along with its
 * board bounds and a WPF element that displays it. Load checks and measures the image, decodes a
 * small preview and picks default bounds. CreateView must run before UpdateView, because it builds
 * the element and the translate transform that UpdateView uses. Text notes show their links as
 * Hyperlink inlines found by Links.Find. SelectionOverlay displays whatever its Draw callback
 * paints.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Altenor;

public sealed class Picture
{
    public byte[] Bytes { get; init; } = [];
    public BitmapSource? Preview { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public Box Bounds;
    public FrameworkElement? View;
    public string? Text;
    TextBlock? textView;
    public int DisplaySize;
    TranslateTransform? position;

    public bool IsText => Text is not null;

    public static Picture Load(byte[] bytes, Box? bounds = null)
    {
        // Rejects empty input and anything over BoardFile.MaxImageBytes before any decoding.
        if (bytes.Length is 0 or > BoardFile.MaxImageBytes)
            throw new InvalidDataException("Image files must be smaller than 100 MB.");
        int width, height;
        using (var stream = new MemoryStream(bytes, false))
        {
            // Only the first frame's pixel size is read here, and the full decode happens later in
            // Decode.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            width = decoder.Frames[0].PixelWidth;
            height = decoder.Frames[0].PixelHeight;
        }

        // The long cast keeps the product from overflowing int, since 50000 by 50000 is 2.5
        // billion.
        if (width < 1 || height < 1 || (long)width * height > 80_000_000)
            throw new InvalidDataException("Images must be smaller than 80 megapixels.");

        // Default bounds fit the longer side into 420 units without enlarging. A 2100x700 image
        // gets scale 0.2 and bounds 420x140, while a 300x200 image keeps 300x200.
        var scale = Math.Min(1, 420.0 / Math.Max(width, height));
        return new()
        {
            Bytes = bytes,
            PixelWidth = width,
            PixelHeight = height,
            Preview = Decode(bytes, width, height, 256),
            Bounds = bounds ?? new(0, 0, width * scale, height * scale)
        };
    }

    /// <summary>
    /// Sets only one decode dimension so the aspect ratio is kept and the longer side is at most
    /// size pixels. OnLoad caching reads the whole stream before it is disposed, and Freeze lets
    /// the bitmap be used from other threads.
    /// </summary>
    public static BitmapSource Decode(byte[] bytes, int width, int height, int size)
    {
        using var stream = new MemoryStream(bytes, false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        if (Math.Max(width, height) > size)
        {
            if (width >= height) image.DecodePixelWidth = size; else image.DecodePixelHeight = size;
        }

        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Builds a clipped, wrapping text block inside a border for notes, or a stretched image of
    /// Preview otherwise. Both use one translate transform, which UpdateView moves to Bounds.
    /// DisplaySize starts at 256, the size Load decodes the preview at.
    /// </summary>
    public void CreateView()
    {
        position = new();
        if (IsText)
        {
            textView = new()
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 16,
                Padding = new(12)
            };
            View = new Border
            {
                Child = textView,
                ClipToBounds = true,
                RenderTransform = position,
                ToolTip = "Double-click to edit · Ctrl-click a link to open"
            };
            UpdateText();
        }
        else
        {
            View = new Image
            {
                Source = Preview,
                Stretch = Stretch.Fill,
                SnapsToDevicePixels = false,
                RenderTransform = position
            };
        }

        DisplaySize = 256;
        UpdateView();
    }

    /// <summary>
    /// Only image views take a new source, and text views ignore it.
    /// </summary>
    public void SetSource(BitmapSource source)
    {
        if (View is Image image)
            image.Source = source;
    }

    public void SetColors(Brush foreground, Brush linkColor, Brush background)
    {
        if (textView is null) return;
        textView.Foreground = foreground;
        ((Border)View!).Background = background;
        foreach (var link in textView.Inlines.OfType<Hyperlink>())
            link.Foreground = linkColor;
    }

    /// <summary>
    /// Rebuilds the inlines as plain runs alternating with hyperlinks. Regex matches arrive in
    /// order without overlap, so each slice from start to a link's start is the text between links.
    /// </summary>
    public void UpdateText()
    {
        if (textView is null || Text is null) return;
        textView.Inlines.Clear();
        var start = 0;
        foreach (var link in Links.Find(Text))
        {
            textView.Inlines.Add(new Run(Text[start..link.Start]));
            textView.Inlines.Add(
                new Hyperlink(new Run(Text.Substring(link.Start, link.Length))) { NavigateUri = link.Uri });
            start = link.Start + link.Length;
        }

        // Adds the text after the last link, or the whole text when no links are found.
        textView.Inlines.Add(new Run(Text[start..]));
    }

    public void UpdateView()
    {
        position!.X = Bounds.X;
        position.Y = Bounds.Y;
        View!.Width = Bounds.Width;
        View.Height = Bounds.Height;
    }
}

/// <summary>
/// Has no visuals of its own, and on each render pass it shows whatever the Draw callback paints.
/// </summary>
public sealed class SelectionOverlay : FrameworkElement
{
    public Action<DrawingContext>? Draw;

    protected override void OnRender(DrawingContext drawingContext)
    {
        Draw?.Invoke(drawingContext);
    }
}
