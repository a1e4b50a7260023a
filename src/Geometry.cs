/*
 * Layout math for axis-aligned boxes. Snap takes a proposed drag of a group's bounding box and
 * nudges it so that one of its edges lines up with a nearby target edge. It returns the adjusted
 * delta along with the guide line positions. Resize scales a box uniformly from one corner while
 * the opposite corner stays put.
 */
using System;
using System.Collections.Generic;

namespace Altenor
{
    public readonly record struct Box(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;

        public static Box Union(Box a, Box b)
        {
            double left = Math.Min(a.X, b.X), top = Math.Min(a.Y, b.Y);
            return new Box(left, top,
                Math.Max(a.Right, b.Right) - left,
                Math.Max(a.Bottom, b.Bottom) - top);
        }
    }

    public readonly record struct SnapResult(
        double X, double Y, double? GuideX, double? GuideY);

    public static class Geometry
    {
        public static SnapResult Snap(Box group, double dx, double dy,
            IReadOnlyList<Box> targets, double zoom)
        {
            double left = group.X + dx, top = group.Y + dy;
            double right = left + group.Width, bottom = top + group.Height;
            // Thresholds are in screen pixels and are turned into board units here. At zoom 2, an
            // edge snaps within 4 units, and a target counts as near within 24.
            double bestX = 8 / zoom, bestY = 8 / zoom, range = 48 / zoom;
            double offsetX = 0, offsetY = 0;
            double? guideX = null, guideY = null;
            foreach (var other in targets)
            {
                // X alignment is tried only when the target's vertical span, widened by range,
                // overlaps the group's span.
                bool near = bottom >= other.Y - range && top <= other.Bottom + range;
                if (near)
                {
                    Check(other.X - left, other.X, ref bestX, ref offsetX, ref guideX);
                    Check(other.Right - left, other.Right, ref bestX, ref offsetX, ref guideX);
                    Check(other.X - right, other.X, ref bestX, ref offsetX, ref guideX);
                    Check(other.Right - right, other.Right, ref bestX, ref offsetX, ref guideX);
                }
                near = right >= other.X - range && left <= other.Right + range;
                if (near)
                {
                    Check(other.Y - top, other.Y, ref bestY, ref offsetY, ref guideY);
                    Check(other.Bottom - top, other.Bottom, ref bestY, ref offsetY, ref guideY);
                    Check(other.Y - bottom, other.Y, ref bestY, ref offsetY, ref guideY);
                    Check(other.Bottom - bottom, other.Bottom, ref bestY, ref offsetY, ref guideY);
                }
            }
            // For example, a dragged left edge at 103 and a target X at 100 give a distance of -3,
            // so dx drops by 3 and GuideX becomes 100.
            return new SnapResult(dx + offsetX, dy + offsetY, guideX, guideY);
        }

        private static void Check(double distance, double target, ref double best,
            ref double offset, ref double? guide)
        {
            // best starts at the threshold and only shrinks. The strict comparison means that on a
            // tie the earlier candidate is kept.
            if (Math.Abs(distance) >= best) return;
            best = Math.Abs(distance); offset = distance; guide = target;
        }

        public static Box Resize(Box original, int corner, double dx, double dy)
        {
            // Corners 0 and 3 move the left edge, and corners 0 and 1 move the top edge.
            double sx = corner is 0 or 3 ? -1 : 1;
            double sy = corner is 0 or 1 ? -1 : 1;
            double w = original.Width, h = original.Height;
            // The drag is projected onto the diagonal to get one scale for both sides. With w=100,
            // h=50, corner 2, dx=20 and dy=10, the scale is 1 + 2500/12500 = 1.2, so the box
            // becomes 120×60.
            double ratio = 1 + (dx * sx * w + dy * sy * h) / (w * w + h * h);
            // The smaller side stays at least 20 and the larger side at most 100000, which is
            // BoardFile's size cap. Math.Min keeps min no greater than the upper bound, as
            // Math.Clamp requires.
            double min = Math.Min(20.0 / Math.Min(w, h), 100_000.0 / Math.Max(w, h));
            ratio = Math.Clamp(ratio, min, 100_000.0 / Math.Max(w, h));
            double newW = w * ratio, newH = h * ratio;
            // Moving the left or top edge recomputes the position from the old Right or Bottom, so
            // the opposite edge stays fixed.
            return new Box(
                sx < 0 ? original.Right - newW : original.X,
                sy < 0 ? original.Bottom - newH : original.Y,
                newW, newH);
        }
    }

    public readonly record struct ResizeResult(
        Box Bounds, double? GuideX, double? GuideY);
}
