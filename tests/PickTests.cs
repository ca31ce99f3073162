/*
 * Tests picking and off-screen rendering on a GraphicView. Look builds a two-box station, shows it
 * in a view and runs a pass, and the tests then drive the view on the UI thread through
 * Harness.Ui. Pick results are checked against ray-plane intersections that the test works out
 * itself. Screenshots are checked against pixels and against the camera and settings the static
 * bitmap renderer last used, which BitmapRendererInfo reads by reflection. Each test closes its
 * view through Harness.Close before it returns.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class PickTests
	{
		/// <summary>
		/// Short aliases for the masks, so that one pick can accept several kinds of hit by
		/// combining them with |.
		/// </summary>
		const PickResultType Body = PickResultType.BodyMask, Floor = PickResultType.FloorMask, Grid = PickResultType.UCSGridMask;

		// A station (box part 1 at the origin) plus box part 2 0.3 m above it, in a view looking at part 1.
		static GraphicView Look(out int id1, out int id2, Vector3 from, Vector3? up = null)
		{
			var st = Harness.NewStation();
			var p2 = st.Add(new Part("Part2"));
			p2.Gfx.Shape = (IGfxShape)Harness.LoadBox(0.1);
			// Part2 is the same 0.1 m box lifted 0.3 m, so it spans z 0.3 to 0.4 and leaves a 0.2
			// m gap above part 1.
			p2.Gfx.Matrix = new Matrix4(new Vector3(0, 0, 0.3));
			// id1 relies on the station's own part coming before Part2 in GraphicComponents.
			id1 = st.GraphicComponents.OfType<Part>().First().Gfx.GfxId;
			id2 = p2.Gfx.GfxId;
			GraphicView v = Harness.NewView();
			Harness.Show(v, st);
			// The look-at point is the centre of part 1, a 0.1 m box from the origin, so the
			// screen-centre ray aims at it.
			Harness.Ui(() => { v.UpVec = up ?? Vector3.ZVector; v.LookAt = new Vector3(0.05, 0.05, 0.05); v.LookFrom = from; });
			Harness.Pass(v);
			return v;
		}

		static (GfxCamera cam, GfxViewSettings vs) BitmapRendererInfo()
		{
			// _bitmapRenderer is a private static native pointer on GraphicView, and
			// Test_RendererInfo reads back its camera and view settings. The tests call this right
			// after a RenderToBitmap so they see that render's state.
			var r = (IntPtr)typeof(GraphicView).GetField("_bitmapRenderer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Assert.True(Harness.Test_RendererInfo(r, out GfxCamera cam, out GfxViewSettings vs, out _, out _));
			return (cam, vs);
		}

		[Fact]
		public void SimplePickFindsNearestBodyFloorAndSnappedUcsGridNode()
		{
			GraphicView v = Look(out int id1, out _, new Vector3(1, -1, 1));
			Harness.Ui(() =>
			{
				// A pick tolerance of 3 comes back as an angular spread (SinAngle) with a zero
				// radius.
				PickRay center = v.PickRayFromScreenPos(v.Width / 2.0, v.Height / 2.0, 3);
				Assert.True(center.SinAngle > 0 && center.Radius == 0);
				// The box is nearer than the floor and the grid behind it.
				v.ShowFloor = true;
				// The eye at (1, -1, 1) aims along (-0.95, 1.05, -0.95). The ray reaches the box's
				// x, y and z slabs at t about 0.947, 0.952 and 0.947, and it enters at the largest
				// of these. That is the y = 0 face, which is why the hit's y is 0.
				PickResult hit = v.SimplePick(center, Body | Floor | Grid, true, false).Value;
				Assert.Equal(id1, hit.GfxID);
				Assert.Equal(0, hit.Point.Value.y, 4);

				// A point near the bottom-left corner gives a ray that misses both boxes and comes
				// down onto the floor.
				PickRay low = v.PickRayFromScreenPos(10, v.Height - 10, 3);
				Assert.Null(v.SimplePick(low, Body, true, false));
				Ray ray = low.Ray;
				// The floor is the z = 0 plane, so t = -origin.z / direction.z gives the expected
				// floor point.
				Vector3 onFloor = ray.origin + ray.direction * (-ray.origin.z / ray.direction.z);
				PickResult floor = v.SimplePick(low, Body | Floor, true, false).Value;
				Assert.Equal(PickResultType.FloorMask, floor.Type);
				Assert.True((floor.Point.Value - onFloor).Length() < 1e-6);

				// The grid node is found in UCS space and given back in world coordinates.
				// The UCS is raised off the floor: the ray meets its plane at z 0.2.
				var ucs = new Matrix4(Vector3.YVector, -Vector3.XVector, Vector3.ZVector, new Vector3(0.3, 0.2, 0.2));
				// This UCS turns the axes a quarter turn about Z and puts the origin at (0.3, 0.2,
				// 0.2).
				v.UCS = ucs;
				v.GridSpaceX = 0.25;
				v.GridSpaceY = 0.2;
				PickResult node = v.SimplePick(low, Grid, true, false).Value;
				Assert.Equal(PickResultType.UCSGridMask, node.Type);
				var inv = ucs;
				inv.InvertRigid();
				// InvertRigid turns the UCS into a world-to-UCS transform. raw is the unsnapped
				// point where the ray meets the z 0.2 plane, expressed in UCS coordinates.
				Vector3 local = inv.MultiplyPoint(node.Point.Value), raw = inv.MultiplyPoint(ray.origin + ray.direction * ((0.2 - ray.origin.z) / ray.direction.z));
				// Snapping rounds each UCS coordinate to a multiple of its spacing. For example, a
				// raw x of 0.37 gives 0.37 / 0.25 = 1.48, which rounds to 1, so the node lies at x
				// 0.25.
				Assert.Equal(Math.Round(raw.x / 0.25) * 0.25, local.x, 6);
				Assert.Equal(Math.Round(raw.y / 0.2) * 0.2, local.y, 6);
				Assert.Equal(0, local.z, 6);

				// Outside the floor: no floor hit.
				v.FloorAutoSize = false;
				// A fixed 0.4 m square centred on the origin; the corner ray meets the floor plane
				// outside it.
				v.FloorSize = new RectangleF(-0.2f, -0.2f, 0.4f, 0.4f);
				Assert.Null(v.SimplePick(low, Floor, true, false));
			});
			Harness.Close(v);
		}

		[Fact]
		public void FloorIsPickedFromBelowOnlyWhenOpaqueAndNeverBehindTheEye()
		{
			GraphicView v = Harness.NewView();
			// Each ray starts at (0, -0.5, z). The (dy, dz) pairs used below are unit length, so t
			// equals the distance along the ray.
			PickRay R(double z, double dy, double dz) => new PickRay { Ray = new Ray(new Vector3(0, -0.5, z), new Vector3(0, dy, dz)) };
			Harness.Ui(() =>
			{
				v.ShowFloor = true;
				// From z 0.5 heading down, t = 0.5 / 0.8 = 0.625, which gives y = -0.5 + 0.6 *
				// 0.625 = -0.125.
				Assert.Equal(-0.125, v.SimplePick(R(0.5, 0.6, -0.8), Floor, false, false).Value.Point.Value.y, 6);
				Assert.Null(v.SimplePick(R(-0.5, 0.6, 0.8), Floor, false, false));
				v.FloorColor = Color.Gray;
				// Once the floor has an opaque colour, the ray from below meets it at the same
				// distance, 0.625.
				Assert.Equal(0.625, v.SimplePick(R(-0.5, 0.6, 0.8), Floor, false, false).Value.Distance, 6);
				// This ray goes up from above the floor; the plane lies at t = -0.625, behind the
				// ray's start, so nothing is hit.
				Assert.Null(v.SimplePick(R(0.5, 0.6, 0.8), Floor, false, false));
			});
			Harness.Close(v);
		}

		[Fact]
		public void PickListsEveryHitOnARayAndWhatLiesInARectangleInFrontOfTheEye()
		{
			GraphicView v = Look(out int id1, out int id2, new Vector3(1, -1, 1));
			Harness.Ui(() =>
			{
				// A straight-down ray through both boxes' x-y centre from z 2. Hits come nearest
				// first, so Part2 (top at 0.4) is listed before part 1.
				var down = new PickRay { Ray = new Ray(new Vector3(0.05, 0.05, 2), -Vector3.ZVector), ProjType = GraphicProjection.Perspective };
				Assert.Equal(new[] { id2, id1 }, v.Pick(down, PickResultType.Surface).Select(r => r.GfxID));
				var all = new Rectangle(0, 0, v.Width, v.Height);
				Assert.Equal(new[] { id2, id1 }, v.Pick(all, PickResultType.Surface).Select(r => r.GfxID));
				// A 6-pixel square at the screen centre only covers part 1, which is what the view
				// is looking at.
				var mid = new Rectangle(v.Width / 2 - 3, v.Height / 2 - 3, 6, 6);
				Assert.Equal(new[] { id1 }, v.Pick(mid, PickResultType.Surface).Select(r => r.GfxID));
			});
			// Eye between the boxes looking down: the upper box is behind it.
			Harness.Ui(() => { v.UpVec = Vector3.YVector; v.LookFrom = new Vector3(0.05, 0.05, 0.25); });
			Harness.Pass(v);
			Assert.Equal(new[] { id1 }, Harness.Ui(() => v.Pick(new Rectangle(0, 0, v.Width, v.Height), PickResultType.Surface).Select(r => r.GfxID).ToArray()));
			Harness.Close(v);
		}

		[Fact]
		public void RenderToBitmapDrawsTheSceneAShapeOrAModel()
		{
			// The eye sits straight in front of part 1 on the -y side, level with its centre.
			GraphicView v = Look(out int id1, out _, new Vector3(0.05, -1, 0.05));
			IGfxShape shape = (IGfxShape)Harness.LoadBox(0.2);
			// Null renders the whole scene. The bottom-left background pixel must differ from the
			// centre pixel, which shows the box.
			using (Bitmap scene = v.RenderToBitmap(null, 64, 48, ScreenshotOptions.None, null, null, null).Result)
			{
				Assert.Equal(new Size(64, 48), scene.Size);
				Assert.NotEqual(scene.GetPixel(0, 47), scene.GetPixel(32, 24));
			}
			// A shape is framed from the view's direction in the bitmap's own aspect: the box covers
			// the centre with a margin on the narrow side.
			using (Bitmap framed = v.RenderToBitmap(shape, 32, 96, ScreenshotOptions.TransparentBackground, null, null, null).Result)
			{
				Assert.Equal(0, framed.GetPixel(0, 48).A);
				Assert.Equal(0, framed.GetPixel(31, 48).A);
				Assert.Equal(255, framed.GetPixel(16, 48).A);
			}
			var (cam, _) = BitmapRendererInfo();
			// The renderer's camera is scaled by 1000 from metres: the 0.2 m box's centre x of 0.1
			// m reads 100.
			Assert.Equal(100, cam.vLookAt.x, 3);
			Vector3 dir = (cam.vLookAt.ToPoint() - cam.vLookFrom.ToPoint()), viewDir = v.LookAt - v.LookFrom;
			// The cosine between the bitmap camera's direction and the view's direction must be
			// about 1, so the shape is framed from the view's direction.
			Assert.True(dir.Dot(viewDir) / dir.Length() / viewDir.Length() > 0.9999);

			IApiGfxModel model = Harness.Ui(() => Harness.Service.AcquireGfxModel(shape));
			// The look-at and look-from arguments are given explicitly. The readback below shows
			// the first is used as the look-at and the second as the look-from, each scaled by
			// 1000.
			using (Bitmap explicitCam = v.RenderToBitmap(model, 32, 32, ScreenshotOptions.None, new Vector3(1, 2, 3), new Vector3(4, 5, 6), null).Result)
				Assert.NotNull(explicitCam);
			(cam, _) = BitmapRendererInfo();
			Assert.Equal(2000, cam.vLookAt.y, 3);
			Assert.Equal(6000, cam.vLookFrom.z, 3);

			// An object of an unsupported type, such as a string, throws ArgumentException at the
			// call itself, not through the returned task.
			Action badType = () => v.RenderToBitmap("box", 32, 32, ScreenshotOptions.None, null, null, null);
			Assert.Throws<ArgumentException>(badType);
			Harness.Close(v);
		}

		[Fact]
		public void EachScreenshotFlagChangesOnlyTheSettingsItNames()
		{
			GraphicView v = Look(out _, out _, new Vector3(1, -1, 1));
			// Every overlay is switched on so that each flag has something to remove.
			Harness.Ui(() => { v.ShowFloor = true; v.ShowUCSFrame = true; v.ShowCoordinateSystem = true; v.ShowButtons = true; });
			v.RenderToBitmap(null, 32, 32, ScreenshotOptions.None, null, null, null).Result.Dispose();
			// This baseline from a render with no flags is what each case below is compared
			// against.
			GfxViewSettings plain = BitmapRendererInfo().vs;
			Assert.True(plain.ShowFloor && plain.RenderShadows && plain.ShowScreenSprites && plain.ShowCoordSystem && !plain.SimpleLighting);
			// Each entry pairs a flag with the settings it must give: the baseline with only the
			// named fields changed. NoMarkup with TransparentBackground must change none of these
			// fields.
			var cases = new (ScreenshotOptions, Func<GfxViewSettings, GfxViewSettings>)[]
			{
				(ScreenshotOptions.NoCaptions, s => { s.ShowScreenSprites = false; return s; }),
				(ScreenshotOptions.NoCoordinateSystem, s => { s.ShowCoordSystem = false; return s; }),
				(ScreenshotOptions.NoWorkObject, s => { s.ShowFloor = s.ShowUcsFrame = s.ShowUcsGrid = false; return s; }),
				(ScreenshotOptions.SimpleLighting, s => { s.SimpleLighting = true; return s; }),
				(ScreenshotOptions.NoShadows, s => { s.RenderShadows = false; return s; }),
				(ScreenshotOptions.ColorKeying, s => { s.ScreenSizeThreshold = 0; return s; }),
				(ScreenshotOptions.NoMarkup | ScreenshotOptions.TransparentBackground, s => s),
			};
			foreach (var (flag, change) in cases)
			{
				v.RenderToBitmap(null, 32, 32, flag, null, null, null).Result.Dispose();
				Assert.Equal(change(plain), BitmapRendererInfo().vs);
			}
			// The live view keeps its settings.
			Assert.True(v.ShowFloor && v.ShowUCSGrid && v.RenderShadows && !v.SimpleLighting);
			// AdvancedLighting must win over the view's own SimpleLighting when rendering the
			// bitmap.
			Harness.Ui(() => v.SimpleLighting = true);
			v.RenderToBitmap(null, 32, 32, ScreenshotOptions.AdvancedLighting, null, null, null).Result.Dispose();
			Assert.False(BitmapRendererInfo().vs.SimpleLighting);
			Harness.Close(v);
		}

		[Fact]
		public void ClosingTheViewCancelsAPendingScreenshot()
		{
			GraphicView v = Harness.NewView();
			// The view is suspended so the screenshot request is still pending when Close runs.
			Harness.Suspend(v);
			Task<Bitmap> shot = v.RenderToBitmap(null, 32, 32, ScreenshotOptions.None, null, null, null);
			Harness.Close(v);
			Assert.True(shot.IsCanceled);
			// After Close, a new request gives a task whose result is null.
			Assert.Null(v.RenderToBitmap(null, 32, 32, ScreenshotOptions.None, null, null, null).Result);
		}

		[Fact]
		public void PickVisibleAndGetVisibleGiveEachSeenObjectOnce()
		{
			GraphicView v = Look(out int id1, out int id2, new Vector3(1, -1, 1));
			// The rectangle goes 10 px past every edge of the view. Each box must still be
			// reported exactly once, and no (GfxID, BodyID) pair may repeat.
			PickResult[] seen = v.PickVisible(new Rectangle(-10, -10, v.Width + 20, v.Height + 20)).Result;
			Assert.Equal(1, seen.Count(r => r.GfxID == id1));
			Assert.Equal(1, seen.Count(r => r.GfxID == id2));
			Assert.Equal(seen.Length, seen.Select(r => (r.GfxID, r.BodyID)).Distinct().Count());
			// Background only.
			Assert.Empty(v.PickVisible(new Rectangle(0, 0, 5, 5)).Result);
			// GetVisible on a freshly loaded box gives a single Surface result.
			PickResult[] ofShape = v.GetVisible((IGfxShape)Harness.LoadBox(0.1)).Result;
			Assert.Equal(PickResultType.Surface, Assert.Single(ofShape).Type);
			Harness.Close(v);
		}
	}
}
