/*
 * A WPF window that shows a board of pictures and text boxes on a canvas that is scaled, then
 * panned. The user can drop image files, add and edit text, select, move, resize, zoom, pan, open
 * and save. Mouse down settles the selection, picks what the drag will do and records every bound
 * as it started. Each mouse move recomputes bounds from those starting values plus the pointer's
 * offset, with snapping, and losing mouse capture ends the drag. Add and Remove keep the pictures
 * list and the canvas children in step, and an overlay shows the selection and snap guides.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace Altenor;

public sealed class BoardWindow : Window
{
    /// <summary>
    /// The same filter serves the open and the save dialogs.
    /// </summary>
    const string BoardFilter = Edition.Name + " board (*.altenor)|*.altenor";

    // Board order is drawing order and save order.
    readonly List<Picture> pictures = [];
    /// <summary>
    /// Pictures in the order they were picked. The move loop pairs each one with the entry at the
    /// same index in startBounds.
    /// </summary>
    readonly List<Picture> selection = [];
    readonly Canvas canvas = new();
    /// <summary>
    /// Not hit-testable, so clicks on it reach the pictures and links in the canvas below.
    /// </summary>
    readonly SelectionOverlay overlay = new() { IsHitTestVisible = false };
    readonly Grid surface;
    readonly ScaleTransform scale = new();
    readonly TranslateTransform pan = new();
    string? path;
    enum Drag { None, Pan, Move, Resize }
    Drag drag;
    /// <summary>
    /// Pointer and pan as the button went down. Each move is measured from these, not from the
    /// previous move.
    /// </summary>
    Point dragStart, panStart;
    // The selection's bounds, their union and the other items' bounds as the drag started.
    Box[] startBounds = [];
    Box group;
    List<Box> targets = [];
    /// <summary>
    /// Index into Corners of the grabbed handle, or -1 when no handle was grabbed.
    /// </summary>
    int corner;
    /// <summary>
    /// Guide positions in board units; null means no guide on that axis.
    /// </summary>
    double? guideX, guideY;
    TextBox? editor;
    /// <summary>
    /// The open editor and the picture it edits are set together and cleared together.
    /// </summary>
    Picture? editing;

    /// <summary>
    /// SetView keeps ScaleX and ScaleY equal, so either one is the zoom.
    /// </summary>
    double Zoom => scale.ScaleX;

    public BoardWindow(string? path)
    {
        // Screen = board units × zoom + pan: the scale applies first, then the pan.
        canvas.RenderTransform = new TransformGroup { Children = { scale, pan } };
        // The overlay comes after the canvas, so it draws on top; clipping keeps panned content
        // inside the window.
        surface = new Grid { Background = Brushes.White, ClipToBounds = true, Children = { canvas, overlay } };
        Content = surface;
        Title = Edition.Name;
        AllowDrop = true;
        Drop += OnDrop;
        KeyDown += OnKeyDown;
        surface.PreviewMouseLeftButtonDown += OnMouseDown;
        surface.MouseMove += OnMouseMove;
        // Releasing capture raises LostMouseCapture, so a drag ends the same way whether the
        // button is released or capture is lost another way.
        surface.MouseLeftButtonUp += (_, _) => surface.ReleaseMouseCapture();
        surface.LostMouseCapture += (_, _) => EndDrag();
        surface.MouseWheel += OnMouseWheel;
        overlay.Draw = DrawOverlay;
        // Opening once the window is shown gives a failure's message box its owner.
        if (path is not null)
            Loaded += (_, _) => Open(path);
    }

    void ShowError(string message) => MessageBox.Show(this, message, Edition.Name);

    /// <summary>
    /// Inverse of the screen formula: at zoom 2 and pan (10, 0), screen (50, 20) gives board (20,
    /// 10).
    /// </summary>
    Point ToBoard(Point screen) => new((screen.X - pan.X) / Zoom, (screen.Y - pan.Y) / Zoom);

    Rect ToScreen(Box box) => new(box.X * Zoom + pan.X, box.Y * Zoom + pan.Y, box.Width * Zoom, box.Height * Zoom);

    // In the order Geometry.Resize numbers the corners.
    static Point[] Corners(Rect rect) => [rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft];

    void SetView(double zoom, double x, double y)
    {
        scale.ScaleX = scale.ScaleY = zoom;
        pan.X = x;
        pan.Y = y;
        // The overlay draws in screen pixels, so every view change must redraw it.
        overlay.InvalidateVisual();
    }

    void Add(Picture picture)
    {
        // The view must exist before it is colored or joins the canvas.
        picture.CreateView();
        SetColors(picture);
        pictures.Add(picture);
        canvas.Children.Add(picture.View);
        // Runs last so the first decode is sized for the current zoom.
        Sharpen(picture);
    }

    static void SetColors(Picture picture) =>
        picture.SetColors(Brushes.Black, Brushes.Blue, Brushes.LightYellow);

    void Remove(Picture picture)
    {
        pictures.Remove(picture);
        // Dropping it from the selection keeps the overlay from outlining a picture that is gone.
        selection.Remove(picture);
        canvas.Children.Remove(picture.View);
        overlay.InvalidateVisual();
    }

    /// <summary>
    /// Decodes the image again when it is shown larger than its current decode and its pixels
    /// hold more; text boxes have no pixels, so they never qualify.
    /// </summary>
    async void Sharpen(Picture picture)
    {
        // Longest side in device pixels: a 400-unit side at zoom 1.5 and 1.25 pixels per dip needs
        // 750.
        double needed = Math.Max(picture.Bounds.Width, picture.Bounds.Height) * Zoom *
            VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Capped at the image's own longest pixel side, so a 600-pixel image asks for 600 rather
        // than 750.
        int size = (int)Math.Min(Math.Ceiling(needed), Math.Max(picture.PixelWidth, picture.PixelHeight));
        if (size <= picture.DisplaySize) return;
        // Recorded before the await, so another call for the same or a smaller size returns at
        // once instead of starting a second decode.
        picture.DisplaySize = size;
        // Decoding runs on a worker thread; the await resumes on the UI thread, where SetSource
        // runs.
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
            // The edition flag is Read's allowText argument, which decides whether text items are
            // accepted.
            var board = BoardFile.Read(file, Edition.Pro);
            // Items without text are images built from their bytes; items with text carry no
            // image.
            var loaded = board.Images.Select(item => item.Text is null
                ? Picture.Load(item.Bytes, item.Bounds)
                : new Picture { Text = item.Text, Bounds = item.Bounds }).ToList();
            // Replacing the board only once all of it has loaded keeps it as it was on failure.
            pictures.Clear();
            selection.Clear();
            canvas.Children.Clear();
            SetPath(file);
            // The view is restored before Add, so Sharpen sizes each decode for the saved zoom.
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
        // Only a board that has never been opened or saved asks for a file name.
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
            // The path is kept only after a successful write, so a failed first save asks again
            // next time.
            SetPath(file);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (editor is not null)
        {
            // Keys belong to the text being edited; Escape ends the edit.
            if (e.Key == Key.Escape) EndEdit();
            return;
        }
        if (e.Key == Key.T && Keyboard.Modifiers == ModifierKeys.None)
            AddText();
        // Not while a drag is moving the selection it would change.
        if (e.Key == Key.Delete && drag == Drag.None)
            selection.ToList().ForEach(Remove);
        // The remaining shortcuts need Control alone; Ctrl+Shift+S does nothing.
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
        // The drop point is converted to board units.
        var at = ToBoard(e.GetPosition(surface));
        foreach (var file in files)
        {
            try
            {
                var picture = Picture.Load(File.ReadAllBytes(file));
                picture.Bounds = picture.Bounds with { X = at.X, Y = at.Y };
                Add(picture);
                // Each file goes to the right of the last one. Dropped at x 100, a 300-wide image
                // pushes the next to x 400, and a failed file takes no room.
                at.X += picture.Bounds.Width;
            }
            catch (Exception ex)
            {
                ShowError($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }
    }

    void AddText()
    {
        if (!Edition.Pro)
        {
            ShowError($"Text boxes need {Edition.Name} pro.");
            return;
        }
        // Placed at the pointer, in board units.
        var at = ToBoard(Mouse.GetPosition(surface));
        // At least the 80 × 40 that TextResize keeps.
        var picture = new Picture { Text = "", Bounds = new Box(at.X, at.Y, 200, 80) };
        Add(picture);
        BeginEdit(picture);
    }

    void BeginEdit(Picture picture)
    {
        var box = new TextBox
        {
            Text = picture.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16,
            Width = picture.Bounds.Width,
            Height = picture.Bounds.Height
        };
        // The editor sits in the canvas at board coordinates, so it scales and pans with the
        // board.
        Canvas.SetLeft(box, picture.Bounds.X);
        Canvas.SetTop(box, picture.Bounds.Y);
        // Focusing waits for Loaded because the box is not yet in the visual tree here.
        box.Loaded += (_, _) => box.Focus();
        canvas.Children.Add(box);
        (editor, editing) = (box, picture);
    }

    void EndEdit()
    {
        // Every click calls this, so it must do nothing when no edit is open.
        if (editor is null || editing is null) return;
        canvas.Children.Remove(editor);
        editing.Text = editor.Text;
        // BoardFile.Write refuses empty text, so an emptied box goes.
        if (editing.Text.Length == 0)
            Remove(editing);
        else
        {
            // The view is rebuilt for the new text and then colored again, as Add does.
            editing.UpdateText();
            SetColors(editing);
        }
        (editor, editing) = (null, null);
        // Focus returns to the window so keyboard shortcuts work again.
        Focus();
    }

    // A click on a link lands on the Run inside its Hyperlink, so walk up the text's parents.
    static Hyperlink? LinkAt(object source)
    {
        for (var element = source as FrameworkContentElement; element is not null;
             element = element.Parent as FrameworkContentElement)
            if (element is Hyperlink link) return link;
        return null;
    }

    void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside the text being edited belong to it; any other click ends the edit.
        if (editor is { IsMouseOver: true }) return;
        EndEdit();
        // Handling the preview event keeps the elements under the pointer from acting on the click
        // themselves; links open only through the Control path.
        e.Handled = true;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && LinkAt(e.OriginalSource) is { NavigateUri: { } uri })
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return;
        }

        var at = e.GetPosition(surface);
        dragStart = at;
        panStart = new(pan.X, pan.Y);
        // FindLast picks the topmost picture, since later pictures draw over earlier ones.
        var hit = pictures.FindLast(p => ToScreen(p.Bounds).Contains(at));
        if (e.ClickCount == 2 && hit is { IsText: true })
        {
            BeginEdit(hit);
            return;
        }
        // Handles exist only for a single selection. A hit is within 6 screen pixels of a corner,
        // and the first matching corner in Corners order wins.
        corner = selection.Count == 1
            ? Array.FindIndex(Corners(ToScreen(selection[0].Bounds)), c => (c - at).Length <= 6)
            : -1;
        if (corner >= 0)
            drag = Drag.Resize;
        else if (hit is null)
        {
            selection.Clear();
            drag = Drag.Pan;
        }
        else
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift toggles the picture in or out of the selection.
                if (!selection.Remove(hit)) selection.Add(hit);
            }
            else if (!selection.Contains(hit))
            {
                selection.Clear();
                selection.Add(hit);
            }
            // A Shift-click that deselects starts no drag.
            drag = selection.Contains(hit) ? Drag.Move : Drag.None;
        }

        // The snapshot follows the final selection, index for index.
        startBounds = selection.Select(p => p.Bounds).ToArray();
        if (startBounds.Length > 0)
            group = startBounds.Aggregate(Box.Union);
        // Every unselected picture is a snap candidate.
        targets = pictures.Except(selection).Select(p => p.Bounds).ToList();
        // Without capture, OnMouseMove ignores the pointer.
        if (drag != Drag.None)
            surface.CaptureMouse();
        overlay.InvalidateVisual();
    }

    void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!surface.IsMouseCaptured) return;
        var screen = e.GetPosition(surface) - dragStart;
        // Board units: 30 screen pixels at zoom 2 is 15 units.
        var delta = screen / Zoom;
        if (drag == Drag.Pan)
            SetView(Zoom, panStart.X + screen.X, panStart.Y + screen.Y);
        else if (drag == Drag.Move)
        {
            // The union snaps as one box, and the same shift applies to each picture, so their
            // spacing is kept.
            var snap = Geometry.Snap(group, delta.X, delta.Y, targets, Zoom);
            for (int i = 0; i < selection.Count; i++)
            {
                selection[i].Bounds = startBounds[i] with { X = startBounds[i].X + snap.X, Y = startBounds[i].Y + snap.Y };
                selection[i].UpdateView();
            }
            (guideX, guideY) = (snap.GuideX, snap.GuideY);
        }
        else if (drag == Drag.Resize)
        {
            var picture = selection[0];
            var original = startBounds[0];
            // A text box resizes each axis freely; Geometry.Resize keeps an image's ratio and its
            // opposite corner.
            var raw = picture.IsText
                ? ResizeSnapping.TextResize(original, corner, delta.X, delta.Y)
                : Geometry.Resize(original, corner, delta.X, delta.Y);
            var result = ResizeSnapping.Apply(original, raw, corner, targets, Zoom, picture.IsText);
            picture.Bounds = result.Bounds;
            picture.UpdateView();
            (guideX, guideY) = (result.GuideX, result.GuideY);
        }
        overlay.InvalidateVisual();
    }

    void EndDrag()
    {
        // The new size is decoded once, when the resize ends, not on every move.
        if (drag == Drag.Resize && selection.Count == 1)
            Sharpen(selection[0]);
        drag = Drag.None;
        guideX = guideY = null;
        overlay.InvalidateVisual();
    }

    /// <summary>
    /// Draws in screen pixels, so outlines, handles and guides keep their size at any zoom.
    /// </summary>
    void DrawOverlay(DrawingContext context)
    {
        var pen = new Pen(Brushes.DodgerBlue, 1);
        foreach (var picture in selection)
            context.DrawRectangle(null, pen, ToScreen(picture.Bounds));
        if (selection.Count == 1)
            foreach (var c in Corners(ToScreen(selection[0].Bounds)))
                context.DrawRectangle(Brushes.White, pen, new Rect(c.X - 4, c.Y - 4, 8, 8));
        var guide = new Pen(Brushes.Magenta, 1);
        // Guides are converted from board to screen and span the whole overlay.
        if (guideX is double x)
            context.DrawLine(guide, new(x * Zoom + pan.X, 0), new(x * Zoom + pan.X, overlay.ActualHeight));
        if (guideY is double y)
            context.DrawLine(guide, new(0, y * Zoom + pan.Y), new(overlay.ActualWidth, y * Zoom + pan.Y));
    }

    void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The board point under the pointer stays under it.
        var screen = e.GetPosition(surface);
        var board = ToBoard(screen);
        // Each wheel step zooms 10% in or out, clamped to 0.02 to 10.
        double zoom = Math.Clamp(Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.02, 10);
        // Pointer at screen x 100 over board x 40 (zoom 1, pan 60): at zoom 1.1 the pan becomes
        // 56, and (100 − 56) / 1.1 is again 40.
        SetView(zoom, screen.X - board.X * zoom, screen.Y - board.Y * zoom);
        // Only a zoom changes the size an image needs; panning does not.
        foreach (var picture in pictures)
            Sharpen(picture);
    }
}
