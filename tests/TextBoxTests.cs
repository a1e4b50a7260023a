/*
 * Tests for Links.Find, which reports link positions and URIs in a string, and for
 * ResizeSnapping.TextResize limits.
 */
namespace Altenor.Tests;

public sealed class TextBoxTests
{
    [Fact]
    public void Links_are_found_in_text_order_without_trailing_prose()
    {
        const string text = "Docs (https://example.com/docs). Or www.example.org, not example.net";

        var links = Links.Find(text).ToList();

        // Start 6 follows "Docs (", and length 24 stops before ")."; a www link gets an https URI.
        Assert.Equal(
            [new TextLink(6, 24, new Uri("https://example.com/docs")),
             new TextLink(36, 15, new Uri("https://www.example.org"))],
            links);
        Assert.Equal(["https://example.com/docs", "www.example.org"], links.Select(l => text.Substring(l.Start, l.Length)));
    }

    [Fact]
    public void Text_resize_keeps_the_minimum_size_and_the_opposite_edges()
    {
        var original = new Box(100, 100, 200, 100);
        // Dragging corner 0 past the far corner stops at 80 × 40, keeping the right edge at 300
        // and the bottom at 200.
        Assert.Equal(new Box(220, 160, 80, 40), ResizeSnapping.TextResize(original, 0, 500, 500));
        Assert.Equal(new Box(100, 100, 250, 130), ResizeSnapping.TextResize(original, 2, 50, 30));
    }
}
