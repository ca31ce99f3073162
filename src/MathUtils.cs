/*
 * Static helpers for camera field-of-view conversion, bounding-box and vector extensions, and a
 * weighted point-to-rectangle distance; the angle helpers take and return degrees and convert to
 * radians internally.
 */
using System;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Graphics
{
    internal static class MathUtils
    {
        public static double VertFovFromMaxFov(double fFov, double fWidth, double fHeight)
        {
            if (fWidth <= fHeight)
                return fFov;

            // For a landscape view the given angle spans the width, so the half-angle tangent is
            // scaled by height/width; for example 90 degrees at 200x100 gives 2*atan(0.5), about
            // 53.13 degrees.
            return 2 * (180 / Math.PI) * Math.Atan2(Math.Tan(fFov * Math.PI / 360) * fHeight, fWidth);
        }

        public static double HeightFromPersp(double fDist, double fFov)
        {
            return 1.5 * fDist * (Math.Tan(fFov * Math.PI / 360));
        }

        public static double MinFovFromMaxFov(double fFov, double fWidth, double fHeight)
        {
            if (fWidth <= fHeight)
            {
                return 2 * (180 / Math.PI) * Math.Atan2(Math.Tan(fFov * Math.PI / 360) * fWidth, fHeight);
            }

            return 2 * (180 / Math.PI) * Math.Atan2(Math.Tan(fFov * Math.PI / 360) * fHeight, fWidth);
        }

        public static void unhomo(this Vector4 v)
        {
            v.x /= v.w;
            v.y /= v.w;
            v.z /= v.w;
            v.w = 1.0;
        }

        public static bool IsValid(this BoundingBox b)
        {
            // A box whose min exceeds its max on any axis reports false.
            return b.min.x <= b.max.x && b.min.y <= b.max.y && b.min.z <= b.max.z;
        }

        /// <summary>
        /// Function calculates the distance in screen coordinates between rectangle <paramref name="r"/>
        /// and point <paramref name="p"/>.
        /// </summary>
        /// <param name="p">Point P.</param>
        /// <param name="r">Rectangle R.</param>
        /// <returns>
        /// An approximation of the distance between the rectangle and point.
        /// </returns>
        public static float PointRectDist(System.Drawing.Point p, System.Drawing.Rectangle r)
		{
			int xdist = 0;
			int ydist = 0;

			if (p.X < r.Left)
				xdist = r.Left - p.X;
			else if (p.X > r.Right)
				xdist = p.X - r.Right;

			if (p.Y < r.Top)
				ydist = r.Top - p.Y;
			else if (p.Y > r.Bottom)
				ydist = p.Y - r.Bottom;

			// The distance is zero inside or on the rectangle; horizontal gaps are halved and
			// vertical gaps doubled, so a point 10 pixels to the left gives 5 while one 10 pixels
			// above gives 20.
			return (float)System.Math.Sqrt(0.25 * xdist * xdist + 4 * ydist * ydist);
		}
    }

}
