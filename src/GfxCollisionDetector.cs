/*
 * Passes collision, distance, ray-pick and volume queries to GfxInterop calls. Each shape is cast
 * to IGfxShape for its native handle, and matrices, points and directions are converted to interop
 * types. Lengths passed in are multiplied by 1000 before each native call, and returned distances
 * are multiplied by 0.001. The distance queries report a negative native result as -1.
 */
using RobotStudio.API.Internal;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Derived type defining a collision detector in the current RobotStudio implementation.
	/// </summary>
	class GfxCollisionDetector : IApiGfxCollisionDetector
	{
		/// <summary>
		/// Determines whether a given shape intersect with another one.
		/// </summary>
		/// <param name="shape0">First shape.</param>
		/// <param name="tf0">The 3D transfomation matrix for the first shape.</param>
		/// <param name="shape1">Second shape.</param>
		/// <param name="tf1">The 3D transfomation matrix for the second shape.</param>
		/// <param name="fastCheck">Determines whether the check is fast or not.</param>
		/// <param name="nearMiss">The near miss distance (meter).</param>
		/// <returns>The result of the collision check.</returns>
		public CollisionResult Intersect(IGfxGeoShape shape0, Matrix4 tf0, IGfxGeoShape shape1, Matrix4 tf1, bool fastCheck, double nearMiss)
		{
			// Each shape must implement IGfxShape, or the cast throws; a near miss of 0.005
			// becomes 5 for the native call.
			return GfxInterop.CollisionDetector_Intersect(((IGfxShape)shape0).NativeShape, new GfxMatrix4(tf0, true), ((IGfxShape)shape1).NativeShape, new GfxMatrix4(tf1, true), (float)(nearMiss*1000), fastCheck).ToApi();
		}

        /// <summary>
        /// Unlike Intersect, the second shape is already an IGfxShape, and the native CollisionType
        /// is returned without a ToApi conversion.
        /// </summary>
        public CollisionType Intersect2(IGfxGeoShape shape0, Matrix4 tf0, IGfxShape shape1, Matrix4 tf1, bool fastCheck, double nearMiss)
        {
			return GfxInterop.CollisionDetector_Intersect2(((IGfxShape)shape0).NativeShape, new GfxMatrix4(tf0, true), shape1.NativeShape, new GfxMatrix4(tf1, true), (float)(nearMiss * 1000), fastCheck);
        }
		#region Calculate distance.
		public double Distance(IGfxGeoShape shape0, int childId0, Matrix4 tf0, out Vector3 pt0, IGfxGeoShape shape1, int childId1, Matrix4 tf1, out Vector3 pt1, double threshold)
		{
			GfxVector3 hitPt0, hitPt1;
			float dist = GfxInterop.CollisionDetector_Distance(((IGfxShape)shape0).NativeShape, childId0, new GfxMatrix4(tf0, true), out hitPt0, ((IGfxShape)shape1).NativeShape, childId1, new GfxMatrix4(tf1, true), out hitPt1, (float)(threshold * 1000));
			pt0 = hitPt0.ToPoint();
			pt1 = hitPt1.ToPoint();
			// The negated comparison also maps a NaN result to -1, while the out points are still
			// filled from the native call; a native 12.5 is returned as 0.0125.
			if (!(dist >= 0))
				return -1;
			return dist * 0.001;
		}
		#endregion Calculate distance.

		#region Calculate distance from point to shape.
		public double PointDistance(Vector3 testPoint, IGfxGeoShape shape, int childId, Matrix4 tf, out Vector3 hitPoint, out Vector3 hitPointNormal, double threshold)
		{
			GfxVector3 pt;
			GfxVector3 normal;
			float dist = GfxInterop.CollisionDetector_PointDistance(GfxVector3.FromPoint(testPoint), ((IGfxShape)shape).NativeShape, childId, new GfxMatrix4(tf, true),
				out pt, out normal, (float)(threshold * 1000));
			hitPoint = pt.ToPoint();
			hitPointNormal = normal.ToDirection();
			// The same -1 rule applies, and the hit point and normal are set even when the
			// distance is rejected.
			if (!(dist >= 0))
				return -1;
			return dist * 0.001;
		}
		#endregion Calculate distance.

		#region Intersect ray
		public bool IntersectRay(IGfxGeoShape shape, Matrix4 tf, Ray ray, double radius,
			out Vector3 hitPoint, out int bodyId, out int faceId)
		{
			GfxPickRay pickRay = new GfxPickRay();
			pickRay.ray.origin = GfxVector3.FromPoint(ray.origin);
			pickRay.ray.direction = GfxVector3.FromDirection(ray.direction);
			pickRay.radius = (float)(radius * 1000);
			// A radius of zero or less disables the radius for surface hits; the pick uses
			// parallel projection with zero angle tolerance and no back-face culling.
			pickRay.useRadiusForSurf = radius > 0.0;
			pickRay.sinAngle = 0f;
			pickRay.projection = GraphicProjection.Parallel;
			pickRay.backFaceCull = false;
			GfxPickResult result;
			if (GfxInterop.Pick_PickShape(((IGfxShape)shape).NativeShape, new GfxMatrix4(tf, true), pickRay, out result) && result.validPoint)
			{
				hitPoint = result.point.ToPoint();
				bodyId = result.bodyID;
				faceId = result.faceID;
				return true;
			}
			// On a miss, or when the pick point is invalid, callers get the zero vector and -1 for
			// both ids.
			hitPoint = ABB.Robotics.Math.Vector3.ZeroVector;
			bodyId = faceId = -1;
			return false;
		}
		#endregion Intersect ray

		#region VolumeIntersects

		public IntersectionType IntersectVolume(IGfxGeoShape shape, ABB.Robotics.Math.Matrix4 tf,
			ABB.Robotics.Math.BoundingBox box, ABB.Robotics.Math.Matrix4 boxTf)
		{
			return GfxInterop.CollisionDetector_IntersectVolume(((IGfxShape)shape).NativeShape,
				new GfxMatrix4(tf, true), new GfxBoundingBox(box), new GfxMatrix4(boxTf, true));
		}

		#endregion VolumeIntersects
	}
}
