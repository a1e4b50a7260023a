/*
 * xUnit tests that write boards with BoardFile.Write into a temporary folder and read them back
 * with BoardFile.Read. They check that the view values, item order, bounds, text and bytes come
 * back unchanged. They also check that a file with the wrong extension, extra trailing data or a
 * text item the edition does not allow is refused, and that a zoom just outside 0.02 to 10 cannot
 * be written.
 */
namespace Altenor.Tests;

public sealed class BoardFileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("altenor").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Board(string name = "board.altenor") => Path.Combine(dir, name);

    [Fact]
    public void Saved_board_opens_again_with_its_view_and_images_in_order()
    {
        var images = new List<ImageRecord>
        {
            new([1, 2, 3], new Box(10, 20, 300, 200)),
            new([4, 5], new Box(-50.5, 0, 120, 80)),
        };
        BoardFile.Write(Board(), new BoardRecord(1.5, 12.25, -40, images));

        var read = BoardFile.Read(Board(), Edition.Pro);

        Assert.Equal((1.5, 12.25, -40.0), (read.Zoom, read.PanX, read.PanY));
        Assert.Equal(images.Select(i => (i.Bounds, i.Text)), read.Images.Select(i => (i.Bounds, i.Text)));
        Assert.Equal(images.Select(i => i.Bytes), read.Images.Select(i => i.Bytes));
    }

    [Fact]
    public void Pro_edition_opens_a_board_with_text_and_an_image()
    {
        var items = new List<ImageRecord>
        {
            new([], new Box(0, 0, 200, 80), "Notes\r\nsee www.example.org"),
            new([7, 8], new Box(210, 0, 100, 100)),
        };
        BoardFile.Write(Board(), new BoardRecord(1, 0, 0, items));

        var read = BoardFile.Read(Board(), allowText: true);

        Assert.Equal(items.Select(i => (i.Bounds, i.Text)), read.Images.Select(i => (i.Bounds, i.Text)));
        Assert.Equal(items.Select(i => i.Bytes), read.Images.Select(i => i.Bytes));
    }

    [Fact]
    public void Boards_that_do_not_fit_the_format_are_refused()
    {
        var image = new ImageRecord([1], new Box(0, 0, 10, 10));
        File.WriteAllBytes(Board("board.png"), []);
        Assert.Equal("Choose a .altenor board.",
            Assert.Throws<InvalidDataException>(() => BoardFile.Read(Board("board.png"))).Message);

        BoardFile.Write(Board(), new BoardRecord(1, 0, 0, [image, new([], new Box(0, 0, 80, 40), "note")]));
        Assert.Contains("mdboard pro",
            Assert.Throws<InvalidDataException>(() => BoardFile.Read(Board(), Edition.Pro)).Message);

        BoardFile.Write(Board(), new BoardRecord(1, 0, 0, [image]));
        // One byte appended after a valid board must make the read fail.
        using (var stream = File.Open(Board(), FileMode.Append)) stream.WriteByte(0);
        Assert.Equal("The board has unexpected extra data.",
            Assert.Throws<InvalidDataException>(() => BoardFile.Read(Board())).Message);

        foreach (var zoom in new[] { 0.019, 10.01 })
            Assert.Throws<InvalidDataException>(() => BoardFile.Write(Board(), new BoardRecord(zoom, 0, 0, [image])));
    }
}
