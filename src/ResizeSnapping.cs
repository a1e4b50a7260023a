/*
 * Computes box sizes while a corner is dragged. The left and top tests number corners 0 top-left,
 * 1 top-right, 2 bottom-right and 3 bottom-left, and the opposite corner stays fixed. TextResize
 * only clamps the size. Apply snaps dragged edges to nearby target edges and returns the guide
 * lines to draw.
 */
namespace Altenor;

public static class ResizeSnapping
{
    public static Box TextResize(Box original, int corner, double dx, double dy)
    {
        var left = corner is 0 or 3;
        var top = corner is 0 or 1;
        // Dragging a left or top edge outward gives a negative dx or dy, hence the sign flip. For
        // example, corner 0 with dx -30 widens a 200-wide box to 230 and moves X left by 30, so
        // Right stays put.
        var width = Math.Clamp(original.Width + (left ? -dx : dx), 80, 100000);
        var height = Math.Clamp(original.Height + (top ? -dy : dy), 40, 100000);
        return new(left ? original.Right - width : original.X, top ? original.Bottom - height : original.Y, width, height);
    }

    public static ResizeResult Apply(
        Box original,
        Box raw,
        int corner,
        IReadOnlyList<Box> targets,
        double zoom,
        bool text)
    {
        var left = corner is 0 or 3;
        var top = corner is 0 or 1;
        var dragX = left ? raw.X : raw.Right;
        var dragY = top ? raw.Y : raw.Bottom;
        var fixedX = left ? original.Right : original.X;
        var fixedY = top ? original.Bottom : original.Y;
        // Screen pixels are converted to board units. At zoom 2 a target edge must lie within 4
        // units of the dragged edge, and only targets within 24 units along the other axis count.
        var range = 48 / zoom;
        var minXDistance = 8.0 / zoom;
        var minYDistance = minXDistance;
        // Images keep their aspect ratio, so X and Y snaps compete through one shared best
        // distance, and a snap on one axis clears the other axis's guide. Text boxes snap each
        // axis independently.
        var sharedDistance = minXDistance;
        double? lineX = null;
        double? lineY = null;
        var result = raw;

        foreach (var target in targets)
        {
            if (raw.Bottom >= target.Y - range && raw.Y <= target.Bottom + range)
                foreach (var candidate in new[] { target.X, target.Right })
                {
                    var distance = Math.Abs(candidate - dragX);
                    var width = (left ? -1 : 1) * (candidate - fixedX);
                    // For images the height follows the snapped width by the original ratio, so
                    // snapping a 200x100 box to width 300 gives height 150.
                    var height = text ? result.Height : width * original.Height / original.Width;
                    // Skips candidates that are no closer than the best so far, fall below 80x40
                    // for text or 20x20 for images, or exceed 100000.
                    if (distance >= (text ? minXDistance : sharedDistance) || width < (text ? 80 : 20) ||
                        height < (text ? 40 : 20) || width > 100000 || height > 100000)
                        continue;
                    // For images the free vertical edge moves, so the box stays anchored at the
                    // fixed corner.
                    result = new(left ? candidate : fixedX, text ? result.Y : top ? fixedY - height : fixedY, width, height);
                    minXDistance = distance;
                    if (!text)
                    {
                        sharedDistance = distance;
                        lineY = null;
                    }

                    lineX = candidate;
                }

            if (raw.Right >= target.X - range && raw.X <= target.Right + range)
                foreach (var candidate in new[] { target.Y, target.Bottom })
                {
                    var distance = Math.Abs(candidate - dragY);
                    var height = (top ? -1 : 1) * (candidate - fixedY);
                    var width = text ? result.Width : height * original.Width / original.Height;
                    if (distance >= (text ? minYDistance : sharedDistance) || width < (text ? 80 : 20) ||
                        height < (text ? 40 : 20) || width > 100000 || height > 100000)
                        continue;
                    result = new(text ? result.X : left ? fixedX - width : fixedX, top ? candidate : fixedY, width, height);
                    minYDistance = distance;
                    if (!text)
                    {
                        sharedDistance = distance;
                        lineX = null;
                    }

                    lineY = candidate;
                }
        }

        return new(result, lineX, lineY);
    }
}
