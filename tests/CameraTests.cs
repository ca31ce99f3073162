/*
 * Tests a graphics view's camera: flying, examining boxes and points, zooming, orbiting, panning,
 * binding to an API camera, and mapping between 3D points and screen pixels. Each test gets a view
 * from Harness, moves its camera, and checks LookAt, LookFrom, UpVec or projected pixels within
 * tolerances. Calls that depend on the drawn frame or the form go through Harness.Ui on the UI
 * thread, after Harness.Pass has waited for a render pass with the new camera. Each test closes
 * its views at its end.
 */
using System;
using System.Drawing;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class CameraTests
	{
		/// <summary>
		/// Passes when the straight-line distance between the two vectors is under tol, and prints
		/// both on failure.
		/// </summary>
		static void Near(Vector3 expected, Vector3 actual, double tol = 1e-3) =>
			Assert.True((expected - actual).Length() < tol, $"expected {expected}, got {actual}");

		/// <summary>
		/// The look distance from eye to look-at point, which several tests check against the zoom
		/// clamps.
		/// </summary>
		static double Dist(GraphicView v) => (v.LookAt - v.LookFrom).Length();

		/// <summary>
		/// Places the camera at once (duration 0) with the given up vector, then waits for a pass
		/// so that projection queries see the new camera.
		/// </summary>
		static GraphicView Looking(Vector3 at, Vector3 from, Vector3 up, int w = 400, int h = 300)
		{
			GraphicView view = Harness.NewView(w, h);
			view.FlyTo(at, from, 0, up);
			Harness.Pass(view);
			return view;
		}

		/// <summary>A view of a station holding one box from the origin to (0.2, 0.2, 0.2).</summary>
		static GraphicView BoxView(Vector3 at, Vector3 from)
		{
			var station = new Station { Parent = new Project() };
			// A 0.2 m box gives the box centre (0.1, 0.1, 0.1) that ViewAll centres on, and the
			// top face at z 0.2 that the cursor zoom hits.
			station.Add(new Part("Box")).Gfx.Shape = (IGfxShape)Harness.LoadBox(0.2);
			GraphicView view = Harness.NewView();
			// The model must be rendered before the flight so that picks under the cursor can hit
			// the box.
			Harness.Show(view, station);
			view.FlyTo(at, from, 0, Vector3.ZVector);
			Harness.Pass(view);
			return view;
		}

		[Fact]
		public void FlyToMovesAtOnceOrEasesThereAndClampsTheDistance()
		{
			GraphicView view = Harness.NewView();
			var at = new Vector3(1, 0, 0);
			// An eye 0.001 from the look-at point is pushed back to the minimum distance of 0.005.
			view.FlyTo(at, new Vector3(1, 0, 0.001));
			Near(at, view.LookAt);
			Assert.Equal(0.005, Dist(view), 4);
			// A distance of 1e6 is clamped below the maximum, so it lands somewhere in [1, 1e4 -
			// 1].
			view.FlyTo(at, new Vector3(1, 0, 1e6));
			Assert.InRange(Dist(view), 1, 1e4 - 1);
			Vector3 before = view.LookFrom;
			// A NaN look-at point is refused and leaves the eye where it was.
			view.FlyTo(new Vector3(double.NaN, 0, 0), Vector3.ZeroVector);
			Near(before, view.LookFrom);

			// The flight is held by suspending the view, so the first check cannot come late.
			var target = new Vector3(0, 0, 0.5);
			Harness.Suspend(view);
			// With a duration of 0.3 the move eases over redraws, so right after the call the
			// look-at point is still more than 0.1 from the target.
			view.FlyTo(target, new Vector3(0, -2, 1), 0.3);
			Assert.True((view.LookAt - target).Length() > 0.1);
			// Redraws advance the flight once redraw is resumed; the loop runs until the eye
			// arrives or 10 s have passed.
			view.SuspendRedraw = false;
			DateTime end = DateTime.Now.AddSeconds(10);
			while ((view.LookFrom - new Vector3(0, -2, 1)).Length() > 1e-4 && DateTime.Now < end)
				view.Redraw(true, true);
			Near(target, view.LookAt);
			Near(new Vector3(0, -2, 1), view.LookFrom);
			Harness.Close(view);
		}

		[Fact]
		public void ExamineViewAllCenterAndCopy()
		{
			GraphicView view = BoxView(new Vector3(0, 0, 1), new Vector3(0, -4, 3));
			Vector3 from0 = view.LookFrom;
			view.ExamineBox(new BoundingBox(Vector3.ZeroVector, new Vector3(1, 1, 1)), new Vector3(0, 0, -1), 0);
			// Half the unit cube's diagonal is the radius of its bounding sphere, and PI / 360
			// times the smaller field of view in degrees is the half-angle in radians. Radius over
			// its tangent is the distance at which the sphere fits: with 45 degrees, 0.866 /
			// tan(22.5 degrees) is about 2.09.
			double lookDist = Math.Sqrt(3) / 2 / Math.Tan(Math.PI / 360 * MathUtils.MinFovFromMaxFov(view.FieldOfView, view.Width, view.Height));
			Near(new Vector3(0.5, 0.5, 0.5), view.LookAt);
			Near(new Vector3(0.5, 0.5, 0.5 + lookDist), view.LookFrom);
			// Looking straight down makes Z parallel to the view, so +Y becomes the up vector.
			Near(Vector3.YVector, view.UpVec);
			view.ExaminePoint(new Vector3(2, 0, 0), 1, new Vector3(0, 0, 1), 0);
			// Looking up along +Z gives -Y as the up vector.
			Near(-Vector3.YVector, view.UpVec);
			// Unexamine restores the camera held before examining, including the Z up vector.
			view.Unexamine(0);
			Near(from0, view.LookFrom);
			Near(Vector3.ZVector, view.UpVec);

			// ViewAll ends examining, centres on the box and places the eye on the -X side at the
			// centre's height in y.
			view.ViewAll(new Vector3(1, 0, 0), 0);
			Assert.False(view.Examining);
			Near(new Vector3(0.1, 0.1, 0.1), view.LookAt);
			Assert.True(view.LookFrom.x < 0.1 && Math.Abs(view.LookFrom.y - 0.1) < 1e-3);

			Vector3 offset = view.LookFrom - view.LookAt;
			// SetViewCenter moves both ends by the same vector, so the eye keeps its offset from
			// the look-at point.
			view.SetViewCenter(new Vector3(1, 2, 3), 0);
			Near(new Vector3(1, 2, 3), view.LookAt);
			Near(new Vector3(1, 2, 3) + offset, view.LookFrom);

			GraphicView copy = Harness.NewView();
			copy.CopyCamera(view);
			Near(view.LookFrom, copy.LookFrom);
			Harness.Close(copy);
			Harness.Close(view);
		}

		[Fact]
		public void ZoomByPercentTowardsPointsAndUnderTheCursor()
		{
			GraphicView view = BoxView(new Vector3(0.1, 0.1, 0.1), new Vector3(0.1, 0.1, 3));
			// The centre pixel sees the box's top face at z 0.2: the zoom goes half way there.
			Harness.Ui(() => view.Zoom(new Point(view.Width / 2, view.Height / 2), 50, 0));
			// The eye moves half way from z 3 to the hit at z 0.2, giving 1.6. The look-at point
			// moves half way from 0.1 to 0.2, giving 0.15.
			Near(new Vector3(0.1, 0.1, 1.6), view.LookFrom);
			Near(new Vector3(0.1, 0.1, 0.15), view.LookAt);

			// Looking up at nothing: towards the cursor ray's point at the look distance.
			view.FlyTo(new Vector3(0, 0, 5), new Vector3(0, 0, 3), 0);
			Harness.Pass(view);
			Harness.Ui(() => view.Zoom(new Point(view.Width / 2, view.Height / 2), 50, 0));
			// The eye is 2 below the look-at point at z 5, so half way gives z 4, while the
			// look-at point stays at 5.
			Near(new Vector3(0, 0, 4), view.LookFrom);
			Near(new Vector3(0, 0, 5), view.LookAt);

			// Without a point, the eye goes half way to the look-at point: distance 1 becomes 0.5,
			// and the eye moves to (0, 0, 4.5).
			view.Zoom(50, 0);
			Assert.Equal(0.5, Dist(view), 3);
			view.Zoom(new Vector3(2, 0, 4), 50, 0);
			// Both ends move half way to (2, 0, 4): the eye from (0, 0, 4.5) to (1, 0, 4.25), the
			// look-at point from (0, 0, 5) to (1, 0, 4.5).
			Near(new Vector3(1, 0, 4.25), view.LookFrom);
			Near(new Vector3(1, 0, 4.5), view.LookAt);
			view.Zoom(200, 0);
			// Zooming by 200 percent would pass the look-at point, so the distance stops at the
			// 0.005 minimum.
			Assert.Equal(0.005, Dist(view), 4);
			view.Zoom(-1e9, 0);
			// A huge negative percentage zooms out until the maximum distance clamp.
			Assert.InRange(Dist(view), 1, 1e4 + 1);
			Harness.Close(view);
		}

		[Fact]
		public void ZoomRectFillsTheViewWithTheRectangle()
		{
			// A square view at the default field of view looking down on the floor.
			GraphicView view = Looking(Vector3.ZeroVector, new Vector3(0, 0, 4), Vector3.YVector, 300, 300);
			Vector3 from = view.LookFrom;
			// Arguments are two corners; a rectangle only 2 pixels tall leaves the eye unchanged.
			Harness.Ui(() => view.ZoomRect(40, 30, 100, 32, 0));
			Near(from, view.LookFrom);

			Vector3 OnFloor(double x, double y)
			{
				Ray r = view.RayFromScreenPos(x, y);
				// Walks along the pixel's ray to the plane z = 0: t = -origin.z / direction.z.
				return r.origin + r.direction * (-r.origin.z / r.direction.z);
			}
			// The floor points under the rectangle's centre and its top and bottom edges are taken
			// before the zoom moves the camera.
			Vector3[] pts = Harness.Ui(() => new[] { OnFloor(70, 60), OnFloor(70, 30), OnFloor(70, 90) });
			Harness.Ui(() => view.ZoomRect(40, 30, 100, 90, 0));
			Harness.Pass(view);
			Point[] sp = Harness.Ui(() => Array.ConvertAll(pts, view.ProjectPointToScreen));
			// The rectangle's centre (70, 60) must land at the centre of the 300 by 300 view.
			Assert.InRange(sp[0].X, 148, 152);
			Assert.InRange(sp[0].Y, 148, 152);
			// HeightFromPersp's documented factor 1.5 leaves a margin: the whole rectangle is inside.
			Assert.InRange((sp[2].Y - sp[1].Y) / (double)view.Height, 0.6, 0.75);
			Harness.Close(view);
		}

		[Fact]
		public void RotateOrbitsTiltsUpToThePoleAndPanMoves()
		{
			GraphicView view = Looking(new Vector3(0, 0, 0.2), new Vector3(0, -4, 3), Vector3.ZVector);
			double dist = Dist(view);
			// An orbit about the look-at point keeps the eye's height of 3 and turns it 10
			// degrees, to the -x side of the look-at point.
			view.Rotate(20, 0, 0);
			Near(new Vector3(0, 0, 0.2), view.LookAt);
			Assert.Equal(3, view.LookFrom.z, 3);
			Assert.Equal(-10, Math.Atan2(view.LookFrom.x, -view.LookFrom.y) * 180 / Math.PI, 1);

			Vector3 dir = view.LookAt - view.LookFrom;
			// The angle between the view direction and straight down, before any tilt.
			double toPole = dir.Angle(-Vector3.ZVector) * 180 / Math.PI;
			view.Rotate(0, 200, 0);
			// The first tilt turns the view by 30 degrees.
			Assert.Equal(30, dir.Angle(view.LookAt - view.LookFrom) * 180 / Math.PI, 1);
			view.Rotate(0, 200, 0);
			// An equal second tilt halves the angle still left to straight down, so the view nears
			// the pole without reaching it. The look distance is kept throughout.
			Assert.Equal((toPole - 30) / 2, (view.LookAt - view.LookFrom).Angle(-Vector3.ZVector) * 180 / Math.PI, 1);
			Assert.Equal(dist, Dist(view), 3);

			var tilted = new Vector3(0, 1, 1).Normalized();
			view.FlyTo(Vector3.ZeroVector, new Vector3(0, -1, 1), 0, tilted);
			// With the tilted up vector this rotation leaves the eye and the up vector as they
			// were.
			view.Rotate(10, 10, 0);
			Near(new Vector3(0, -1, 1), view.LookFrom);
			Near(tilted, view.UpVec);
			view.Rotate(0, -10, 0);
			// The following downward tilt restores Z as the up vector.
			Near(Vector3.ZVector, view.UpVec);

			view.FlyTo(Vector3.ZeroVector, new Vector3(0, -2, 0), 0, Vector3.ZVector);
			view.Pan(100, 50, 0);
			// Pan shifts both ends by the same vector: here (-0.2, 0, 0.1) for (100, 50) pixels at
			// distance 2.
			Near(new Vector3(-0.2, 0, 0.1), view.LookAt);
			Near(new Vector3(-0.2, -2, 0.1), view.LookFrom);
			Harness.Close(view);
		}

		[Fact]
		public void ApiCameraIsAppliedSyncedAndLimitsImmediateMoves()
		{
			GraphicView view = Harness.NewView();
			var cam = new Camera("Cam") { FieldOfView = 40 };
			cam.SetView(new Vector3(1, 1, 0), new Vector3(1, -2, 0), Vector3.ZVector);
			// Assigning a camera copies its view and field of view into the view, and the view
			// then follows later SetView calls on it.
			view.Camera = cam;
			try
			{
				Near(new Vector3(1, -2, 0), view.LookFrom);
				Assert.Equal(40, view.FieldOfView, 3);
				cam.SetView(new Vector3(0, 0, 0), new Vector3(0, -3, 0), Vector3.ZVector);
				Near(new Vector3(0, -3, 0), view.LookFrom);

				cam.LockZoom = 0.5;
				view.Zoom(90, 0);
				// LockZoom caps one zoom step: a 90 percent zoom from distance 3 stops at 2.5
				// instead of 0.3. Setting a lock to -1 turns it off.
				Assert.Equal(2.5, Dist(view), 3);
				cam.LockZoom = -1;
				cam.LockTranslate = 0.2;
				view.Pan(1000, 0, 0);
				// LockTranslate caps the pan at 0.2 and leaves the distance at 3.
				Near(new Vector3(-0.2, 0, 0), view.LookAt);
				Assert.Equal(3, Dist(view), 3);
				cam.LockTranslate = -1;
				cam.LockRotate = 0.1;
				view.Rotate(40, 0, 0);
				// Cut to the lock angle in the direction of the turn (from +y towards +x).
				Near(new Vector3(Math.Sin(0.1), Math.Cos(0.1), 0), (view.LookAt - view.LookFrom).Normalized());
				cam.LockRotate = -1;

				var other = new Camera("Other") { FieldOfView = 50 };
				other.SetView(new Vector3(0, 0, 1), new Vector3(2, 0, 1), Vector3.ZVector);
				// With true, the view takes its view and field of view from the camera.
				view.SyncCamera(other, true, 0);
				Near(new Vector3(2, 0, 1), view.LookFrom);
				Assert.Equal(50, view.FieldOfView, 3);
				view.SyncCamera(cam, false, 0);
				// With false, the camera takes the view's values instead.
				Near(new Vector3(2, 0, 1), cam.LookFrom);
				Assert.Equal(50, cam.FieldOfView, 3);
			}
			finally
			{
				// Detaches the camera even when an assertion fails.
				view.Camera = null;
			}
			Harness.Close(view);
		}

		[Fact]
		public void ProjectionInvertsTheScreenRays()
		{
			GraphicView view = Looking(new Vector3(0, 0, 0.2), new Vector3(0, -4, 3), Vector3.ZVector);
			Point c = Harness.Ui(() => view.ProjectPointToScreen(view.LookAt));
			// In a 400 by 300 view the look-at point projects to the centre pixel (200, 150), give
			// or take one.
			Assert.InRange(c.X, 199, 200);
			Assert.InRange(c.Y, 149, 150);
			Ray ray = Harness.Ui(() => view.RayFromScreenPos(100.5, 70.5));
			// A pixel's centre is at +0.5, so a point along the ray through (100.5, 70.5) projects
			// back to (100, 70).
			Assert.Equal(new Point(100, 70), Harness.Ui(() => view.ProjectPointToScreen(ray.origin + ray.direction * 3)));
			Near(Vector3.ZeroVector, view.ViewTransform.MultiplyPoint(view.LookFrom));
			Vector3 eye = view.ViewTransform.MultiplyPoint(view.LookAt);
			// The view transform maps the eye to the origin, and the look-at point to a depth
			// equal to the look distance.
			Assert.Equal(Dist(view), Math.Abs(eye.z), 3);

			var cam = new Camera("Parallel") { Projection = GraphicProjection.Parallel };
			cam.SetView(view.LookAt, view.LookFrom, Vector3.ZVector);
			view.SyncCamera(cam, true, 0);
			Harness.Pass(view);
			Ray a = Harness.Ui(() => view.RayFromScreenPos(200, 150));
			Ray b = Harness.Ui(() => view.RayFromScreenPos(100.5, 70.5));
			// In parallel projection, points along any depth of one pixel's ray project to that
			// same pixel.
			foreach (double d in new[] { 1.0, 3, 8 })
				Assert.Equal(new Point(100, 70), Harness.Ui(() => view.ProjectPointToScreen(b.origin + b.direction * d)));
			Near(view.LookFrom, a.origin);
			Near(a.direction, b.direction);
			Near((view.LookAt - view.LookFrom).Normalized(), a.direction);
			// Rays share their direction but start from different points on the eye plane.
			Assert.True((a.origin - b.origin).Length() > 0.1);
			// A pick radius of 5 pixels spans 5 pixels.
			Ray five = Harness.Ui(() => view.RayFromScreenPos(200, 155));
			Assert.Equal((five.origin - a.origin).Length(), Harness.Ui(() => view.PickRayFromScreenPos(200, 150, 5)).Radius, 4);
			Harness.Close(view);
		}
	}
}
