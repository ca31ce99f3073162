// Shared set-up for every test: one UI thread with a message loop, the graphics service
// (started once per run, as the host does), views in forms, and a small station.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Graphics.Tests
{
	public static class Harness
	{
		static Form _ui;

		public static GfxService Service { get; private set; }

		/// <summary>What the engine stand-in's renderer last got (a read-back for tests).</summary>
		[DllImport("GfxEngine")]
		internal static extern bool Test_RendererInfo(IntPtr renderer, out GfxCamera camera, out GfxViewSettings settings, out int numLights, out int stereoMode);

		/// <summary>Mono's X11 driver, whose statics the tests read and set.</summary>
		internal static readonly Type X11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
		const System.Reflection.BindingFlags Static = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

		[DllImport("libX11.so.6")]
		static extern int XSync(IntPtr display, bool discard);

		static Harness()
		{
			// The gamepad stand-in is looked for in the working directory.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			var ready = new ManualResetEvent(false);
			// The thread sets locals only: touching this class's statics there would wait on
			// this static constructor.
			Form ui = null;
			GfxService service = null;
			var thread = new Thread(() =>
			{
				ui = new Form();
				ui.CreateControl();
				IntPtr handle = ui.Handle;
				service = new GfxService(true);
				ApiServices.Graphics = service;
				ready.Set();
				Application.Run();
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.WaitOne();
			_ui = ui;
			Service = service;
		}

		/// <summary>Switches the service's device caps, as a device without feature level 10.1 would.</summary>
		public static void SetAdvancedLighting(bool on)
		{
			var field = typeof(GfxService).GetField("_caps", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			var caps = (GraphicCapabilities)field.GetValue(Service);
			caps.SupportsAdvancedLighting = on;
			field.SetValue(Service, caps);
		}

		/// <summary>Runs on the UI thread and waits for the result.</summary>
		public static T Ui<T>(Func<T> f) => (T)_ui.Invoke(f);

		public static void Ui(Action a) => _ui.Invoke(a);

		/// <summary>A shown form holding a view of the given client size.</summary>
		public static GraphicView NewView(int width = 400, int height = 300, int multiSampleCount = 4) => Ui(() =>
		{
			var form = new Form { ClientSize = new System.Drawing.Size(width, height), ShowInTaskbar = false };
			var view = (GraphicView)Service.CreateGfxView(multiSampleCount);
			view.Dock = DockStyle.Fill;
			form.Controls.Add(view);
			form.Show();
			return view;
		});

		/// <summary>Closes the view's form on the UI thread.</summary>
		public static void Close(GraphicView view) => Ui(() => view.FindForm().Close());

		/// <summary>Closes the views that a failed test left open, so that the next view is the first.</summary>
		public static void CloseAll() => Ui(() =>
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != _ui).ToArray())
				f.Close();
		});

		/// <summary>Waits until ok holds, for 5 s at most, and tells whether it does.</summary>
		public static bool Until(Func<bool> ok)
		{
			for (int i = 0; i < 250 && !ok(); i++)
				Thread.Sleep(20);
			return ok();
		}

		/// <summary>
		/// Waits for a render pass of the view that began after this call: a blocking redraw is
		/// released by the end of the pass under way, which may have begun before the caller's change.
		/// </summary>
		public static void Pass(GraphicView view, bool force = true)
		{
			view.Redraw(force, true);
			view.Redraw(force, true);
		}

		/// <summary>Suspends the view's redraw, then waits for the end of the pass under way, which holds the views' static lock.</summary>
		public static void Suspend(GraphicView view)
		{
			Ui(() => view.SuspendRedraw = true);
			lock (typeof(GraphicView).GetField("_staticLock", Static).GetValue(null)) { }
		}

		/// <summary>Lets every X event of what was done so far (a pointer warp, a new form's paint) land on the UI thread.</summary>
		public static void Pump() => Ui(() =>
		{
			lock (X11.GetField("XlibLock", Static).GetValue(null))
				XSync((IntPtr)X11.GetField("DisplayHandle", Static).GetValue(null), false);
			Application.DoEvents();
		});

		/// <summary>Passes until one draws nothing, once a new form's paint events have landed.</summary>
		public static void Settle(GraphicView view)
		{
			Pump();
			for (int i = 0; i < 20; i++)
			{
				Pass(view, false);
				if (view.GetAndResetRedrawCount() == 0)
					return;
			}
			Assert.Fail("an unforced redraw always draws");
		}

		/// <summary>Adds the station's model to the view, builds it and waits for a frame.</summary>
		public static IApiGfxModel Show(GraphicView view, object root)
		{
			IApiGfxModel model = Ui(() => Service.AcquireGfxModel(root));
			Ui(() =>
			{
				view.AddRenderList(model.NativeRenderList);
				Service.UpdateGraphics(null, true);
			});
			Pass(view);
			return model;
		}

		/// <summary>
		/// A box of the given edge (m) with its corner at the origin, in the engine stand-in's
		/// geometry stream format: one body, one face, 8 vertices, 12 triangles.
		/// </summary>
		public static MemoryStream BoxStream(double size, int bodyId = 1, int faceId = 2)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(new[] { (byte)'G', (byte)'F', (byte)'X', (byte)'S' });
			w.Write(1u); w.Write(1u); w.Write(1u); w.Write(bodyId); w.Write(1u);
			w.Write(faceId); w.Write(0); w.Write((int)PickResultType.Surface);
			foreach (float c in new[] { .5f, .5f, .5f, 1, .7f, .7f, .7f, 1, 0, 0, 0, 1, 0, 0, 0, 1 })
				w.Write(c);
			w.Write(10); w.Write(0); w.Write(0f);
			w.Write(8u);
			for (int i = 0; i < 8; i++)
				foreach (int bit in new[] { 1, 2, 4 })
					w.Write((i & bit) != 0 ? (float)(size * 1000) : 0f);
			w.Write(0u);
			int[] tris = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
			w.Write((uint)tris.Length);
			foreach (int t in tris)
				w.Write(t);
			w.Write(0u);
			ms.Position = 0;
			return ms;
		}

		public static IGfxGeoShape LoadBox(double size) => Service.ShapeFactory.LoadGeoShape(BoxStream(size), null, 0, 1);

		/// <summary>
		/// The start's station (a frame, a work object with four targets, a path of three moves,
		/// the last circular, a light, a camera and a part), its part given a 0.1 m box.
		/// </summary>
		public static Station NewStation()
		{
			Station station = Program.BuildStation();
			station.GraphicComponents.OfType<Part>().First().Gfx.Shape = (IGfxShape)LoadBox(0.1);
			return station;
		}
	}
}
