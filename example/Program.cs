// The start: does the host program's part and no more. It creates the form, the graphics
// service, a small station, the station's model and a view, and runs until the form closes.
using System;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;

public static class Program
{
	/// <summary>
	/// Windows Forms needs its UI thread in a single-threaded apartment.
	/// </summary>
	[STAThread]
	static int Main()
	{
		// The form comes first: the view keeps the UI thread's synchronization context.
		var form = new Form { Text = "Graphics", Width = 800, Height = 600 };
		var service = new GfxService(true);
		// Registered before BuildStation and AcquireGfxModel run.
		ApiServices.Graphics = service;
		Logger.AddMessage("Graphics service started");

		Station station = BuildStation();
		// The model is given back with ReleaseGfxModel for the same station after the form closes.
		IApiGfxModel model = service.AcquireGfxModel(station);
		IApiGfxView view = service.CreateGfxView(4);
		view.Control.Dock = DockStyle.Fill;
		form.Controls.Add(view.Control);
		// Adds the model's native render list to the view so the view draws the station.
		view.AddRenderList(model.NativeRenderList);
		view.LightSource = station.Lights;
		service.UpdateGraphics(null, true);
		view.ViewAll(0);

		// Blocks until the form closes; the model is then released before the service is disposed.
		Application.Run(form);

		service.ReleaseGfxModel(station);
		service.Dispose();
		return 0;
	}

	public static Station BuildStation()
	{
		var station = new Station { Parent = new Project() };
		// Made active before any object is added to it.
		Station.ActiveStation = station;
		station.Add(new Frame("Frame1") { ShowName = true }).Gfx.Matrix = new Matrix4(new Vector3(1, 0, 0));
		var task = station.Add(new RsIrc5Controller("Controller1")).Add(new RsTask("T_ROB1"));
		task.Add(new RsWorkObject("wobj0"));
		var wobj = task.Add(new RsWorkObject("wobj1") { ShowName = true });
		wobj.UserFrame.Matrix = new Matrix4(new Vector3(0.5, 0, 0.2));
		// i % 2 and integer i / 2 put the four targets on a 2-by-2 grid: i = 0, 1, 2, 3 give (0,
		// 0), (0.2, 0), (0, 0.2) and (0.2, 0.2) in x and y.
		for (int i = 0; i < 4; i++)
			task.Add(new RsRobTarget("Target_" + i)).Gfx.Matrix = new Matrix4(new Vector3(0.2 * (i % 2), 0.2 * (i / 2), 0));
		var path = task.Add(new RsPathProcedure("Path_10") { ShowName = true });
		// The instructions name their targets and work object as strings, so each name must match
		// an object added above. MoveC passes through Target_3 and ends at Target_2.
		path.Add(new RsMoveInstruction("MoveJ", MotionType.Joint, ("ToPoint", "Target_0"), ("Speed", "v1000"), ("Zone", "z10"), ("WObj", "wobj1")));
		path.Add(new RsMoveInstruction("MoveL", MotionType.Linear, ("ToPoint", "Target_1"), ("Speed", "v500"), ("Zone", "z10"), ("WObj", "wobj1")));
		path.Add(new RsMoveInstruction("MoveC", MotionType.Circular, ("CirPoint", "Target_3"), ("ToPoint", "Target_2"), ("Speed", "v200"), ("Zone", "fine"), ("WObj", "wobj1")));
		station.Add(new Light("Light1") { Type = LightType.Spot, CastShadows = true }).Gfx.Matrix = new Matrix4(new Vector3(0, 0, 2));
		station.Add(new Camera("Camera1")).SetView(Vector3.ZeroVector, new Vector3(2, 2, 1.5), Vector3.ZVector);
		station.Add(new Part("Part1"));
		return station;
	}
}
