using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Altenor;

public sealed class BoardWindow : Window
{
    const string BoardFilter = Edition.Name + " board (*.altenor)|*.altenor";

    // Board order is drawing order and save order.
    readonly List<Picture> pictures = [];
    readonly Canvas canvas = new();
    readonly SelectionOverlay overlay = new() { IsHitTestVisible = false };
    readonly Grid surface;
    readonly ScaleTransform scale = new();
    readonly TranslateTransform pan = new();
    string? path;
    bool panning;
    Point dragStart, panStart;

    double Zoom => scale.ScaleX;

    public BoardWindow(string? path)
    {
        // Screen = board units × zoom + pan: the scale applies first, then the pan.
        canvas.RenderTransform = new TransformGroup { Children = { scale, pan } };
        surface = new Grid { Background = Brushes.White, ClipToBounds = true, Children = { canvas, overlay } };
        Content = surface;
        Title = Edition.Name;
        AllowDrop = true;
        Drop += OnDrop;
        KeyDown += OnKeyDown;
        surface.PreviewMouseLeftButtonDown += OnMouseDown;
        surface.MouseMove += OnMouseMove;
        surface.MouseLeftButtonUp += (_, _) => surface.ReleaseMouseCapture();
        surface.LostMouseCapture += (_, _) => panning = false;
        surface.MouseWheel += OnMouseWheel;
        // Opening once the window is shown gives a failure's message box its owner.
        if (path is not null)
            Loaded += (_, _) => Open(path);
    }

    void ShowError(string message) => MessageBox.Show(this, message, Edition.Name);

    Point ToBoard(Point screen) => new((screen.X - pan.X) / Zoom, (screen.Y - pan.Y) / Zoom);

    void SetView(double zoom, double x, double y)
    {
        scale.ScaleX = scale.ScaleY = zoom;
        pan.X = x;
        pan.Y = y;
        overlay.InvalidateVisual();
        foreach (var picture in pictures)
            Sharpen(picture);
    }

    void Add(Picture picture)
    {
        picture.CreateView();
        picture.SetColors(Brushes.Black, Brushes.Blue, Brushes.LightYellow);
        pictures.Add(picture);
        canvas.Children.Add(picture.View);
        Sharpen(picture);
    }

    /// <summary>
    /// Decodes the image again when it is shown larger than its current decode and its pixels
    /// hold more; text boxes have no pixels, so they never qualify.
    /// </summary>
    async void Sharpen(Picture picture)
    {
        double needed = Math.Max(picture.Bounds.Width, picture.Bounds.Height) * Zoom *
            VisualTreeHelper.GetDpi(this).PixelsPerDip;
        int size = (int)Math.Min(Math.Ceiling(needed), Math.Max(picture.PixelWidth, picture.PixelHeight));
        if (size <= picture.DisplaySize) return;
        picture.DisplaySize = size;
        var source = await Task.Run(() =>
            Picture.Decode(picture.Bytes, picture.PixelWidth, picture.PixelHeight, size));
        // A larger decode asked for meanwhile wins, whichever finishes first.
        if (picture.DisplaySize == size)
            picture.SetSource(source);
    }

    void SetPath(string file)
    {
        path = file;
        Title = $"{Path.GetFileName(file)} - {Edition.Name}";
    }

    void Open(string file)
    {
        try
        {
            var board = BoardFile.Read(file, Edition.Pro);
            var loaded = board.Images.Select(item => item.Text is null
                ? Picture.Load(item.Bytes, item.Bounds)
                : new Picture { Text = item.Text, Bounds = item.Bounds }).ToList();
            // Replacing the board only once all of it has loaded keeps it as it was on failure.
            pictures.Clear();
            canvas.Children.Clear();
            SetPath(file);
            SetView(board.Zoom, board.PanX, board.PanY);
            loaded.ForEach(Add);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    void Save()
    {
        var file = path;
        if (file is null)
        {
            var dialog = new SaveFileDialog { Filter = BoardFilter };
            if (dialog.ShowDialog(this) != true) return;
            file = dialog.FileName;
        }

        try
        {
            BoardFile.Write(file, new BoardRecord(Zoom, pan.X, pan.Y,
                pictures.Select(p => new ImageRecord(p.Bytes, p.Bounds, p.Text)).ToList()));
            SetPath(file);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.O)
        {
            var dialog = new OpenFileDialog { Filter = BoardFilter };
            if (dialog.ShowDialog(this) == true)
                Open(dialog.FileName);
        }
        else if (e.Key == Key.S) Save();
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        var at = ToBoard(e.GetPosition(surface));
        foreach (var file in files)
        {
            try
            {
                var picture = Picture.Load(File.ReadAllBytes(file));
                picture.Bounds = picture.Bounds with { X = at.X, Y = at.Y };
                Add(picture);
                at.X += picture.Bounds.Width;
            }
            catch (Exception ex)
            {
                ShowError($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }
    }

    void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(surface);
        panStart = new(pan.X, pan.Y);
        panning = surface.CaptureMouse();
        e.Handled = true;
    }

    void OnMouseMove(object sender, MouseEventArgs e)
    {
        var delta = e.GetPosition(surface) - dragStart;
        if (panning)
            SetView(Zoom, panStart.X + delta.X, panStart.Y + delta.Y);
    }

    void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The board point under the pointer stays under it.
        var screen = e.GetPosition(surface);
        var board = ToBoard(screen);
        double zoom = Math.Clamp(Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.02, 10);
        SetView(zoom, screen.X - board.X * zoom, screen.Y - board.Y * zoom);
    }
}
