/*
 * Checks that GraphicView state reaches its native renderer. A test changes a view on the UI
 * thread through Harness.Ui, runs a render pass, then reads back what the renderer got through
 * GfxEngine test exports and private fields found by reflection. Info returns the settings, camera
 * and light count of the last pass, and Pushes returns how often each item was pushed since its
 * previous call. Tests that change process-wide state, such as the build tag, advanced lighting or
 * Windowless, put it back in a finally block.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class ViewTests
	{
		/// <summary>
		/// The counts are running totals whose five slots follow the index order the push test
		/// checks; size and rubber receive the last window size and rubber-band rectangle, so
		/// callers pass arrays of 5, 2 and 4 ints.
		/// </summary>
		[DllImport("GfxEngine")]
		static extern void Test_RendererPushes(IntPtr renderer, int[] counts, int[] size, int[] rubber);

		/// <summary>
		/// Reads a private instance field by name; a wrong name makes GetField return null and this
		/// call throw NullReferenceException.
		/// </summary>
		static T Field<T>(object o, string name) =>
			(T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

		/// <summary>What the view's renderer was last given, after a render pass.</summary>
		static GfxViewSettings Info(GraphicView view, out GfxCamera cam, out int lights)
		{
			// The pass comes first so the renderer holds the view's latest state before it is read
			// back.
			Harness.Pass(view);
			Assert.True(Harness.Test_RendererInfo(Field<IntPtr>(view, "_viewRenderer"), out cam, out GfxViewSettings vs, out lights, out _));
			return vs;
		}

		static GfxViewSettings Info(GraphicView view) => Info(view, out _, out _);

		/// <summary>
		/// Adds one part per corner, each with a 0.5 box shape translated to that corner; the floor
		/// and pick tests depend on where these boxes sit.
		/// </summary>
		static Station BoxStation(params Vector3[] corners)
		{
			var station = new Station { Parent = new Project() };
			foreach (var c in corners)
			{
				var part = station.Add(new Part("Box"));
				part.Gfx.Shape = (IGfxShape)Harness.LoadBox(0.5);
				part.Gfx.Matrix = new Matrix4(c);
			}
			return station;
		}

		[Fact]
		public void DeviceLineIsLoggedOnlyInADeveloperBuild()
		{
			// The private static updater handler is wrapped in a delegate so it can be
			// unsubscribed after each extra GfxService is created.
			var updated = (GfxEventHandler)Delegate.CreateDelegate(typeof(GfxEventHandler),
				typeof(GfxUpdater).GetMethod("GfxEvents_GfxEvent", BindingFlags.NonPublic | BindingFlags.Static));
			string tag = ApiConfiguration.BuildTag;
			try
			{
				// Each pair is a build tag and the number of new device lines one service start
				// must log: none for Release, one for Developer.
				foreach (var build in new[] { ("Release", 0), ("Developer", 1) })
				{
					ApiConfiguration.BuildTag = build.Item1;
					int before = Logger.Messages.Count(m => m.Text.StartsWith("Graphics device: 'Stand-in device'"));
					Harness.Ui(() => new GfxService(true));
					GfxEvents.GfxEvent -= updated;   // the second start subscribed the updater again
					Assert.Equal(before + build.Item2, Logger.Messages.Count(m => m.Text.StartsWith("Graphics device: 'Stand-in device'")));
				}
			}
			finally
			{
				// The build tag is global, so the original is put back even when an assert fails.
				ApiConfiguration.BuildTag = tag;
			}
		}

		[Fact]
		public void ViewSettingsReachTheRenderer()
		{
			GraphicView view = Harness.NewView();
			var ucs = new Matrix4(new Vector3(1, 2, 3));
			Harness.Ui(() =>
			{
				view.FloorAutoSize = false;
				view.BackgroundColorTop = Color.Red;
				view.BackgroundColorBottom = Color.Blue;
				view.Representation = (GraphicRepresentation)2;
				view.DetailLevel = (GraphicDetailLevel)1;
				view.BackfaceCulling = false;
				view.ScreenSizeThreshold = 5;
				view.Projection = GraphicProjection.Parallel;
				view.RenderShadows = false;
				view.SimpleLighting = true;
				view.ShowFloor = true;
				view.FloorColor = Color.Green;
				view.FloorSize = new RectangleF(-2, -3, 4, 5);
				view.ShowUCSFrame = true;
				view.ShowUCSGrid = false;
				view.UCS = ucs;
				view.GridSpaceX = 0.25;
				view.GridSpaceY = 0.5;
				view.ShowCoordinateSystem = true;
				view.ShowButtons = true;
				view.HighlightBackFaces = true;
				view.AutoAlpha = true;
			});
			var vs = Info(view, out GfxCamera cam, out _);
			Assert.Equal(Color.Red.ToArgb(), vs.BgColorTop.ToApi().ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), vs.BgColorBottom.ToApi().ToArgb());
			Assert.Equal(2, (int)vs.Representation);
			Assert.Equal(1, (int)vs.LevelOfDetail);
			Assert.False(vs.BackfaceCulling || vs.RenderShadows || vs.ShowUcsGrid);
			Assert.True(vs.SimpleLighting && vs.ShowFloor && vs.ShowUcsFrame && vs.ShowCoordSystem && vs.ShowScreenSprites && vs.HighlightBackFaces && vs.AutoAlpha);
			Assert.Equal(5, vs.ScreenSizeThreshold);
			Assert.Equal(GraphicProjection.Parallel, cam.projection);
			Assert.Equal(Color.Green.ToArgb(), vs.FloorColor.ToApi().ToArgb());
			// Lengths arrive in millimetres: the rectangle at (-2, -3) sized 4 by 5 m gives min
			// (-2000, -3000) and max (-2 + 4, -3 + 5) m, that is (2000, 2000).
			Assert.Equal(new[] { -2000f, -3000f, 2000f, 2000f }, new[] { vs.FloorSize.min.x, vs.FloorSize.min.y, vs.FloorSize.max.x, vs.FloorSize.max.y });
			// The UCS translation z of 3 m arrives as 3000, and grid spacings of 0.25 and 0.5 m
			// arrive as 250 and 500.
			Assert.Equal(3000f, vs.UcsMatrix.ToApi(false).t.z);
			Assert.Equal(new[] { 250f, 500f }, new[] { vs.GridSpaceX, vs.GridSpaceY });
			Harness.Ui(() => view.BackgroundColor = Color.Yellow);
			vs = Info(view);
			Assert.Equal(Color.Yellow.ToArgb(), vs.BgColorTop.ToApi().ToArgb());
			Assert.Equal(Color.Yellow.ToArgb(), vs.BgColorBottom.ToApi().ToArgb());
			Harness.Close(view);
		}

		[Fact]
		public void SimpleLightingIsForcedWithoutAdvancedLighting()
		{
			// Advanced lighting is a global switch; finally turns it back on and closes the view,
			// where view is still null if NewView threw.
			Harness.SetAdvancedLighting(false);
			GraphicView view = null;
			try
			{
				view = Harness.NewView();
				Harness.Ui(() => view.SimpleLighting = false);
				Assert.True(Info(view).SimpleLighting);
			}
			finally
			{
				Harness.SetAdvancedLighting(true);
				if (view != null)
					Harness.Close(view);
			}
		}

		[Fact]
		public void FloorGrowsToTheClippedFootprintInWholeCells()
		{
			GraphicView view = Harness.NewView();
			Harness.Ui(() => view.GridSpaceX = 0.3);
			var station = BoxStation(new Vector3(-1.4, 0.2, 0), new Vector3(150, 0.6, 0));
			Harness.Show(view, station);
			// Bounds round outwards to whole cells: -1.4 / 0.3 ≈ -4.67 becomes -5 cells, or -1.5
			// m; 100 / 0.3 ≈ 333.3 becomes 334 cells, or 100.2 m; on y, 1.1 m rounds up to 2 m.
			var f = Info(view).FloorSize;
			// x: -1.4 .. 100 (clipped) in 0.3 m cells; y: -1 (the floor's own) .. 1.1 in 1 m cells.
			Assert.Equal(new[] { -1500.0, -1000, 100200, 2000 }, new double[] { f.min.x, f.min.y, f.max.x, f.max.y }.Select(d => Math.Round(d)));
			Harness.Ui(() => Harness.Service.ReleaseGfxModel(station));
			Harness.Close(view);
		}

		[Fact]
		public void LightSourceSendsEightEnabledLightsShadowCastersFirst()
		{
			GraphicView view = Harness.NewView();
			// L0 is disabled and only L8 and L9 cast shadows, so nine lights are enabled but eight
			// are sent, with L8 and L9 placed first.
			var lights = Enumerable.Range(0, 10).Select(i => new Light("L" + i) { CastShadows = i >= 8, Enabled = i != 0 }).ToList();
			Harness.Ui(() => view.LightSource = new LightCollection(lights));
			Info(view, out _, out int count);
			Assert.Equal(8, count);
			var sent = Field<GfxLightData[]>(view, "_lights");
			Assert.True(sent[0].CastShadows && sent[1].CastShadows);
			// A light's change and the graphics root's change both re-read the collection.
			Harness.Ui(() => { lights[1].Enabled = false; lights[2].Enabled = false; });
			// Disabling L1 and L2 leaves seven enabled lights, and all of them fit.
			Info(view, out _, out count);
			Assert.Equal(7, count);
			// The added light L10 brings the enabled count back to eight once the graphics root
			// change is sent.
			lights.Add(new Light("L10"));
			Harness.Ui(() => GfxEvents.NotifyChange(new GraphicsRoot(), GfxChange.PropertyValue, null));
			Info(view, out _, out count);
			Assert.Equal(8, count);
			Harness.Ui(() => view.LightSource = null);
			Info(view, out _, out count);
			Assert.Equal(GraphicsRoot.CreateDefaultLights().Count(), count);
			Harness.Close(view);
		}

		[Fact]
		public void ClipPlaneFollowsItsObjectUntilCleared()
		{
			GraphicView view = Harness.NewView();
			var plane = new ClipPlane("Clip");
			// A plane at z = 0.5 m whose normal is the Z axis gives z - 500 = 0 in millimetres,
			// hence the w of -500.
			plane.Gfx.Matrix = new Matrix4(new Vector3(0, 0, 0.5));
			Harness.Ui(() => view.ClipPlane = plane);
			var vs = Info(view);
			Assert.True(vs.EnableClipPlane);
			Assert.Equal(new[] { 0f, 0f, 1f, -500f }, new[] { vs.ClipPlane.x, vs.ClipPlane.y, vs.ClipPlane.z, vs.ClipPlane.w });
			// Moving the plane object without reassigning ClipPlane must still update w, here to
			// -800.
			Harness.Ui(() => plane.Gfx.Matrix = new Matrix4(new Vector3(0, 0, 0.8)));
			Assert.Equal(-800f, Info(view).ClipPlane.w);
			Harness.Ui(() => view.ClipPlane = null);
			Assert.False(Info(view).EnableClipPlane);
			Harness.Close(view);
		}

		[Fact]
		public void VirtualTimeAddsOnlyIncreasingSteps()
		{
			GraphicView view = Harness.NewView();
			view.Redraw(true, true);
			view.Redraw(true, true);
			Harness.Suspend(view);
			view.VirtualTime = true;
			float start = Field<float>(view, "_frameTime");
			// The first value only sets the base; 1 to 1.5 adds 0.5, the step back to 1.2 adds
			// nothing but becomes the new base, and 1.2 to 1.4 adds 0.2, which makes 0.7 in total.
			foreach (float t in new[] { 1f, 1.5f, 1.2f, 1.4f })
				view.SetVirtualTime(t);
			view.VirtualTime = false;
			// With VirtualTime off this call must add nothing, so the total stays 0.7.
			view.SetVirtualTime(5);
			Assert.Equal(0.7f, Field<float>(view, "_frameTime") - start, 4);
			view.SuspendRedraw = false;
			Harness.Close(view);
		}

		[Fact]
		public void SuspendedViewKeepsItsWorkAndLeavingDynamicRedrawsEveryView()
		{
			GraphicView a = Harness.NewView(), b = Harness.NewView();
			a.Redraw(true, true);
			Harness.Suspend(a);
			// A blocking redraw of a view that gets no pass (suspended, closed) returns.
			Assert.True(Task.Run(() => a.Redraw(false, true)).Wait(5000));
			a.GetAndResetRedrawCount();
			Harness.Ui(() => a.BackgroundColorTop = Color.Red);
			// After settling b, a still has no redraws and its renderer lacks the new colour, so
			// the suspended view keeps the change pending.
			Harness.Settle(b);
			Assert.Equal(0, a.GetAndResetRedrawCount());
			Harness.Test_RendererInfo(Field<IntPtr>(a, "_viewRenderer"), out _, out GfxViewSettings vs, out _, out _);
			Assert.NotEqual(Color.Red.ToArgb(), vs.BgColorTop.ToApi().ToArgb());
			// Resuming lets the pending colour reach the renderer, and the second count read shows
			// that GetAndResetRedrawCount clears the count.
			a.SuspendRedraw = false;
			Assert.Equal(Color.Red.ToArgb(), Info(a).BgColorTop.ToApi().ToArgb());
			Assert.True(a.GetAndResetRedrawCount() > 0);
			Assert.Equal(0, a.GetAndResetRedrawCount());

			Harness.Settle(b);
			Harness.Service.RenderDynamic = true;
			Harness.Service.RenderDynamic = false;
			Harness.Pass(b, false);
			Assert.True(b.GetAndResetRedrawCount() > 0);
			// In dynamic mode a camera change alone is drawn on the next pass.
			Harness.Service.RenderDynamic = true;
			Harness.Pass(b, false);
			b.GetAndResetRedrawCount();
			Harness.Ui(() => b.LookAt = new Vector3(0.1, 0, 0));
			Harness.Pass(b, false);
			int drawn = b.GetAndResetRedrawCount();
			Harness.Service.RenderDynamic = false;
			Assert.True(drawn > 0);
			Harness.Close(a);
			Assert.True(Task.Run(() => a.Redraw(false, true)).Wait(5000));
			Harness.Close(b);
		}

		/// <summary>The renderer's pushes of window, settings, camera, lights and rubber band since the last call.</summary>
		static int[] Pushes(GraphicView view, int[] last, int[] size = null, int[] rubber = null)
		{
			Harness.Pass(view, false);
			var now = new int[5];
			Test_RendererPushes(Field<IntPtr>(view, "_viewRenderer"), now, size ?? new int[2], rubber ?? new int[4]);
			var d = now.Select((n, i) => n - last[i]).ToArray();
			now.CopyTo(last, 0);
			return d;
		}

		[Fact]
		public void RenderThreadPushesEachChangedItemOnce()
		{
			GraphicView view = Harness.NewView();
			Harness.Settle(view);
			int[] last = new int[5], size = new int[2], rubber = new int[4];
			// This first call only brings last up to the current totals; its result is discarded.
			Pushes(view, last);
			Harness.Ui(() => view.FindForm().ClientSize = new Size(320, 200));
			Assert.Equal(new[] { 1, 0, 0, 0, 0 }, Pushes(view, last, size));
			Assert.Equal(new[] { 320, 200 }, size);
			view.SetRubberband(Rectangle.FromLTRB(10, 20, 30, 40));
			Assert.Equal(new[] { 0, 0, 0, 0, 1 }, Pushes(view, last, rubber: rubber));
			Assert.Equal(new[] { 10, 20, 30, 40 }, rubber);
			Harness.Ui(() => view.BackgroundColorTop = Color.Red);
			Assert.Equal(new[] { 0, 1, 0, 0, 0 }, Pushes(view, last));
			Harness.Ui(() => view.LookAt = new Vector3(0.1, 0, 0));
			Assert.Equal(new[] { 0, 0, 1, 0, 0 }, Pushes(view, last));
			Harness.Ui(() => view.LightSource = new LightCollection(new[] { new Light("L") }));
			Assert.Equal(new[] { 0, 0, 0, 1, 0 }, Pushes(view, last));
			// With nothing changed a pass pushes nothing, so each push above happened exactly
			// once.
			Assert.Equal(new int[5], Pushes(view, last));
			Harness.Close(view);
		}

		[Fact]
		public void WindowlessViewProjectsAndPicksWithoutAWindow()
		{
			// Windowless is static and must be set before the view is created; finally resets it,
			// and view?. copes with a view that was never created.
			GraphicView.Windowless = true;
			GraphicView view = null;
			var station = BoxStation(new Vector3(-0.25, 0, 0));
			try
			{
				view = Harness.Ui(() => (GraphicView)Harness.Service.CreateGfxView(1));
				Harness.Ui(() =>
				{
					view.Size = new Size(400, 300);
					view.AddRenderList(Harness.Service.AcquireGfxModel(station).NativeRenderList);
					Harness.Service.UpdateGraphics(null, true);
				});
				PickResult? hit = Harness.Ui(() => view.SimplePick(view.PickRayFromScreenPos(200, 150, 2), PickResultType.Surface, true, false));
				Assert.True(hit.HasValue);
				// The centre ray from (0, -4, 3) meets the box's y = 0 face at the look-at point (0, 0, 0.2).
				Assert.Equal(Math.Sqrt(16 + 2.8 * 2.8), hit.Value.Distance, 2);
			}
			finally
			{
				GraphicView.Windowless = false;
				Harness.Ui(() => { view?.Dispose(); Harness.Service.ReleaseGfxModel(station); });
			}
		}
	}
}
