/*
 * Clamps the top-left position of a rotated box so that the box stays inside the page. Each method
 * builds the four corners of a box of desiredSize at the given point and rotates three of them
 * about the top-left corner by rotationAngle degrees. Among the corners that lie outside the page
 * on one axis, it keeps the corner with the largest absolute coordinate and shifts the top-left
 * coordinate so that corner lands on the page edge. CheckX works on the horizontal axis and CheckY
 * on the vertical axis.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Pilot.Xps.Domain.Tools
{
    internal static class CheckCoordinatesForAdorners
    {
        public static double CheckX(double leftTopX, double leftTopY, Size desiredSize, Size pageSize, double rotationAngle)
        {
            var leftTop = new Point(leftTopX, leftTopY);
            var leftBottom = new Point(leftTopX, leftTopY + desiredSize.Height);
            var rightTop = new Point(leftTopX + desiredSize.Width, leftTopY);
            var rightBottom = new Point(leftTopX + desiredSize.Width, leftTopY + desiredSize.Height);

            var matrix = Matrix.Identity;
            // The pivot is the top-left corner, so leftTop itself does not move. For 90 degrees,
            // the offset (0, h) becomes (-h, 0), so leftBottom moves to (x - h, y).
            matrix.RotateAtPrepend(rotationAngle, leftTopX, leftTopY);

            var leftBottomNew = matrix.Transform(leftBottom);
            var rightTopNew = matrix.Transform(rightTop);
            var rightBottomNew = matrix.Transform(rightBottom);

            // This starts at (0, 0), so the first corner outside the page always replaces it;
            // after that, a corner replaces it only if its absolute X is larger.
            var penetrationDepth = new Point();
            if (leftTop.X < 0 || leftTop.X > pageSize.Width)
            {
                if (Math.Abs(penetrationDepth.X) < Math.Abs(leftTop.X))
                {
                    penetrationDepth = leftTop;
                }
            }
            if (leftBottomNew.X < 0 || leftBottomNew.X > pageSize.Width)
            {
                if (Math.Abs(penetrationDepth.X) < Math.Abs(leftBottomNew.X))
                {
                    penetrationDepth = leftBottomNew;
                }
            }
            if (rightTopNew.X < 0 || rightTopNew.X > pageSize.Width)
            {
                if (Math.Abs(penetrationDepth.X) < Math.Abs(rightTopNew.X))
                {
                    penetrationDepth = rightTopNew;
                }
            }
            if (rightBottomNew.X < 0 || rightBottomNew.X > pageSize.Width)
            {
                if (Math.Abs(penetrationDepth.X) < Math.Abs(rightBottomNew.X))
                {
                    penetrationDepth = rightBottomNew;
                }
            }
            if (penetrationDepth.X > pageSize.Width)
            {
                // The corner's horizontal offset from the top-left is kept and the corner is
                // placed on the right edge. For example, with width 100, x 80, box width 40 and
                // angle 0, rightTop is at 120, so the new x is 100 - 40 = 60.
                leftTopX = pageSize.Width - Math.Abs(penetrationDepth.X - leftTop.X);
            }
            if (penetrationDepth.X < 0)
            {
                // This moves the box right by the amount the corner overshoots the left edge. For
                // example, with x 10, height 30 and angle 90, leftBottom is at -20, so the new x
                // is 10 + 20 = 30.
                leftTopX = leftTop.X - penetrationDepth.X;
            }
            return leftTopX;
        }
        public static double CheckY(double leftTopX, double leftTopY, Size desiredSize, Size pageSize, double rotationAngle)
        {
            var leftTop = new Point(leftTopX, leftTopY);
            var leftBottom = new Point(leftTopX, leftTopY + desiredSize.Height);
            var rightTop = new Point(leftTopX + desiredSize.Width, leftTopY);
            var rightBottom = new Point(leftTopX + desiredSize.Width, leftTopY + desiredSize.Height);

            var matrix = Matrix.Identity;
            matrix.RotateAtPrepend(rotationAngle, leftTopX, leftTopY);

            var leftBottomNew = matrix.Transform(leftBottom);
            var rightTopNew = matrix.Transform(rightTop);
            var rightBottomNew = matrix.Transform(rightBottom);

            var penetrationDepth = new Point();
            if (leftTop.Y < 0 || leftTop.Y > pageSize.Height)
            {
                if (Math.Abs(penetrationDepth.Y) < Math.Abs(leftTop.Y))
                {
                    penetrationDepth = leftTop;
                }
            }
            if (leftBottomNew.Y < 0 || leftBottomNew.Y > pageSize.Height)
            {
                if (Math.Abs(penetrationDepth.Y) < Math.Abs(leftBottomNew.Y))
                {
                    penetrationDepth = leftBottomNew;
                }
            }
            if (rightTopNew.Y < 0 || rightTopNew.Y > pageSize.Height)
            {
                if (Math.Abs(penetrationDepth.Y) < Math.Abs(rightTopNew.Y))
                {
                    penetrationDepth = rightTopNew;
                }
            }
            if (rightBottomNew.Y < 0 || rightBottomNew.Y > pageSize.Height)
            {
                if (Math.Abs(penetrationDepth.Y) < Math.Abs(rightBottomNew.Y))
                {
                    penetrationDepth = rightBottomNew;
                }
            }
            if (penetrationDepth.Y > pageSize.Height)
            {
                // The corner's vertical offset from the top-left is kept and the corner is placed
                // on the bottom edge. For example, with height 100, y 90 and box height 20 at
                // angle 0, the new y is 80.
                leftTopY = pageSize.Height - Math.Abs(penetrationDepth.Y - leftTop.Y);
            }
            if (penetrationDepth.Y < 0)
            {
                // This moves the box down by the amount the deepest corner lies above the top
                // edge; for example, a y of -15 becomes 0.
                leftTopY = leftTop.Y - penetrationDepth.Y;
            }
            return leftTopY;
        }
    }
}
