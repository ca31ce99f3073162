// Shared set-up for every test: one UI thread with a message loop, the graphics service
// (started once per run, as the host does), views in forms, and a small station.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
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

		/// <summary>Adds the station's model to the view, builds it and waits for a frame.</summary>
		public static IApiGfxModel Show(GraphicView view, object root)
		{
			IApiGfxModel model = Ui(() => Service.AcquireGfxModel(root));
			Ui(() =>
			{
				view.AddRenderList(model.NativeRenderList);
				Service.UpdateGraphics(null, true);
			});
			view.Redraw(true, true);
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
		/// A station with a frame, a work object with four targets, a path of three moves (the
		/// last circular), a light, a camera and a part without a shape.
		/// </summary>
		public static Station NewStation()
		{
			var station = new Station { Parent = new Project() };
			Station.ActiveStation = station;
			station.Add(new Frame("Frame1") { ShowName = true }).Gfx.Matrix = new Matrix4(new Vector3(1, 0, 0));
			var task = station.Add(new RsIrc5Controller("Controller1")).Add(new RsTask("T_ROB1"));
			task.Add(new RsWorkObject("wobj0"));
			var wobj = task.Add(new RsWorkObject("wobj1") { ShowName = true });
			wobj.UserFrame.Matrix = new Matrix4(new Vector3(0.5, 0, 0.2));
			for (int i = 0; i < 4; i++)
				task.Add(new RsRobTarget("Target_" + i)).Gfx.Matrix = new Matrix4(new Vector3(0.2 * (i % 2), 0.2 * (i / 2), 0));
			var path = task.Add(new RsPathProcedure("Path_10") { ShowName = true });
			path.Add(new RsMoveInstruction("MoveJ", MotionType.Joint, ("ToPoint", "Target_0"), ("Speed", "v1000"), ("Zone", "z10"), ("WObj", "wobj1")));
			path.Add(new RsMoveInstruction("MoveL", MotionType.Linear, ("ToPoint", "Target_1"), ("Speed", "v500"), ("Zone", "z10"), ("WObj", "wobj1")));
			path.Add(new RsMoveInstruction("MoveC", MotionType.Circular, ("CirPoint", "Target_3"), ("ToPoint", "Target_2"), ("Speed", "v200"), ("Zone", "fine"), ("WObj", "wobj1")));
			station.Add(new Light("Light1") { Type = LightType.Spot, CastShadows = true }).Gfx.Matrix = new Matrix4(new Vector3(0, 0, 2));
			station.Add(new Camera("Camera1")).SetView(Vector3.ZeroVector, new Vector3(2, 2, 1.5), Vector3.ZVector);
			station.Add(new Part("Part1")).Gfx.Shape = (IGfxShape)LoadBox(0.1);
			return station;
		}
	}
}
