/*
 * Tests for Geometry.Snap, Geometry.Resize and ResizeSnapping, each with numbers traced to the
 * expected bounds and guides.
 */
namespace Altenor.Tests;

public sealed class SnappingTests
{
    static readonly Box Target = new(280, 143, 100, 100);

    [Fact]
    public void Moving_a_selection_snaps_its_union_to_the_nearest_edges()
    {
        var group = Box.Union(new Box(0, 0, 100, 100), new Box(120, 0, 100, 100));

        // Moving by 75 puts the union's right edge at 295, 5 short of the target's left edge at
        // 300, so x becomes 80. A y of 3 meets the target's top at 0.
        var snap = Geometry.Snap(group, 75, 3, [new Box(300, 0, 100, 100)], 1);

        Assert.Equal(new SnapResult(80, 0, 300, 0), snap);
    }

    [Fact]
    public void Resizing_a_picture_snaps_its_dragged_corner_and_keeps_its_ratio()
    {
        var original = new Box(0, 0, 200, 100);
        // Corner 2 is the bottom right, so the opposite corner at the origin stays put.
        var raw = Geometry.Resize(original, 2, 77, 47);

        var result = ResizeSnapping.Apply(original, raw, 2, [Target], 1, text: false);

        // Snapping the width to 280 keeps the ratio, so the height can no longer meet 143.
        Assert.Equal(new ResizeResult(new Box(0, 0, 280, 140), 280, null), result);
    }

    [Fact]
    public void Snap_distance_and_range_are_screen_pixels_scaled_by_zoom()
    {
        var group = new Box(0, 0, 100, 100);
        // At zoom 2 an edge snaps within 4 units and a target counts within 24 units.
        Assert.Equal(200, Geometry.Snap(group, 103.9, 0, [new Box(200, 123, 50, 50)], 2).GuideX);
        Assert.Null(Geometry.Snap(group, 95.9, 0, [new Box(200, 123, 50, 50)], 2).GuideX);
        Assert.Null(Geometry.Snap(group, 103.9, 0, [new Box(200, 125, 50, 50)], 2).GuideX);
        // Width 196.5 leaves the dragged right edge 3.5 units short of 200.
        var raw = group with { Width = 196.5 };
        Assert.Equal(200, ResizeSnapping.Apply(group, raw, 2, [new Box(200, 123, 50, 50)], 2, false).GuideX);
        Assert.Null(ResizeSnapping.Apply(group, raw, 2, [new Box(200, 125, 50, 50)], 2, false).GuideX);
    }

    [Fact]
    public void Resize_keeps_the_opposite_corner_and_a_20_unit_minimum()
    {
        var original = new Box(100, 100, 200, 100);
        for (int corner = 0; corner < 4; corner++)
        {
            var box = Geometry.Resize(original, corner, 50, 50);
            int opposite = (corner + 2) % 4;
            Assert.Equal(Corner(original, opposite), Corner(box, opposite));
        }
        // Shrinking too far clamps the height to 20, and the 2:1 ratio gives width 40.
        Assert.Equal(new Box(100, 100, 40, 20), Geometry.Resize(original, 2, -1000, -1000));
    }

    [Fact]
    public void A_text_box_snaps_each_axis_on_its_own()
    {
        var original = new Box(0, 0, 200, 100);
        var raw = ResizeSnapping.TextResize(original, 2, 77, 47);

        var result = ResizeSnapping.Apply(original, raw, 2, [Target], 1, text: true);

        // Unlike the image case, both axes reach the target's left edge at 280 and top at 143.
        Assert.Equal(new ResizeResult(new Box(0, 0, 280, 143), 280, 143), result);
    }

    /// <summary>
    /// Corners 0 and 3 are on the left, and 0 and 1 on the top, matching BoardWindow.Corners.
    /// </summary>
    static (double, double) Corner(Box box, int corner) =>
        (corner is 0 or 3 ? box.X : box.Right, corner is 0 or 1 ? box.Y : box.Bottom);
}
