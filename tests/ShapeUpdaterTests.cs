/*
 * Tests how UpdateGraphics turns station objects into display shapes. Build adds objects to a
 * fresh station, acquires its graphics model and runs one update, and Drop releases that model.
 * Native Test_ShapeData reads a shape's label, its segment count and the data of each segment;
 * Text, Seg and Segs wrap it. NewTask, Move and Show build a controller task with targets on the x
 * axis and path procedures whose moves use wobj1, updating after each path is added. Each expected
 * size, colour and label is worked from those positions.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class ShapeUpdaterTests
	{
		[DllImport("GfxEngine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int Test_ShapeData(IntPtr shape, int child, int seg, out GfxSegmentData data, StringBuilder text, int n);

		/// <summary>
		/// Reads the label of the whole shape, of one child (child &gt;= 0) or of one segment (seg
		/// &gt;= 0) into a 64-character buffer.
		/// </summary>
		static string Text(IGfxShape s, int child = -1, int seg = -1)
		{
			var sb = new StringBuilder(64);
			Test_ShapeData(s.NativeShape, child, seg, out _, sb, 64);
			return sb.ToString();
		}

		static GfxSegmentData Seg(IGfxShape s, int i) { Test_ShapeData(s.NativeShape, -1, i, out var d, null, 0); return d; }
		/// <summary>
		/// With both indexes at -1 the hook returns the shape's segment count.
		/// </summary>
		static int Segs(IGfxShape s) => Test_ShapeData(s.NativeShape, -1, -1, out _, null, 0);
		static Color Colour(IGfxShape s, int child = -1) => s.GetEffect(child, 0).Diffuse;
		/// <summary>
		/// Depth-first search: the object itself is tested first, then each graphics child in turn,
		/// giving the first object of type T.
		/// </summary>
		static T Find<T>(IGfxObject o) where T : class => o as T ?? o.Gfx.GetGfxChildren().Select(Find<T>).FirstOrDefault(c => c != null);
		static void Update() => Harness.Ui(() => Harness.Service.UpdateGraphics(null, true));

		static Station Build(params StationObject[] objects)
		{
			var station = new Station { Parent = new Project() };
			foreach (var o in objects)
				station.Add(o);
			Harness.Ui(() => Harness.Service.AcquireGfxModel(station));
			Update();
			return station;
		}

		static void Drop(Station station) => Harness.Ui(() => Harness.Service.ReleaseGfxModel(station));

		/// <summary>A task with work object wobj1 at (1, 0, 0) and targets P0.. at (x, 0, 0).</summary>
		static RsTask NewTask(Station station, params double[] xs)
		{
			var task = station.Add(new RsIrc5Controller("C")).Add(new RsTask("T_ROB1"));
			task.Add(new RsWorkObject("wobj1")).UserFrame.Matrix = new Matrix4(new Vector3(1, 0, 0));
			for (int i = 0; i < xs.Length; i++)
				task.Add(new RsRobTarget("P" + i)).Gfx.Matrix = new Matrix4(new Vector3(xs[i], 0, 0));
			return task;
		}

		/// <summary>
		/// Defaults to a fine-zone, v100, linear MoveL; every move is given against wobj1.
		/// </summary>
		static RsMoveInstruction Move(string to, string zone = "fine", string speed = "v100", MotionType type = MotionType.Linear, string name = "MoveL") =>
			new RsMoveInstruction(name, type, ("ToPoint", to), ("Speed", speed), ("Zone", zone), ("WObj", "wobj1"));

		static RsPathProcedure Show(RsTask task, RsPathProcedure path, params RsInstruction[] instructions)
		{
			foreach (var i in instructions)
				path.Add(i);
			task.Add(path);
			Update();
			return path;
		}

		[Fact]
		public void StationObjectsGetTheirDisplayShapes()
		{
			GraphicView view = Harness.NewView();
			Station station = Harness.NewStation();
			Harness.Show(view, station);
			var frame = Find<Frame>(station);
			BoundingBox box = frame.Gfx.Shape.GetBoundingBox(-1);
			Assert.Equal(0.1, box.max.x, 3);
			Assert.Equal("Frame1", Text(frame.Gfx.Shape));
			// Every direct graphics child except the controller gets a shape.
			Assert.All(station.Gfx.GetGfxChildren().Where(o => !(o is RsIrc5Controller)), o => Assert.NotNull(o.Gfx.Shape));
			var path = Find<RsPathProcedure>(station);
			Assert.Equal("Path_10", Text(path.Gfx.Shape));
			// The harness station's path is drawn as 2 segments.
			Assert.Equal(2, Segs(path.Gfx.Shape));
			Harness.Close(view);
			Drop(station);
		}
		[Fact]
		public void FramesFollowApproachColourLabelAndReferenceRules()
		{
			var plain = new RsTarget("T1") { ApproachVector = AxisDirection.MinusX, ShowName = true };
			var coloured = new RsTarget("T2") { Color = Color.Orange, ShowReferenceFrame = true };
			coloured.Gfx.Matrix = new Matrix4(new Vector3(1, 0, 0));
			var wobj0 = new RsWorkObject("wobj0") { ShowName = true };
			var wobj = new RsWorkObject("wobj2") { ShowName = true };
			wobj.ObjectFrame.Matrix = new Matrix4(new Vector3(0, 0, 1));
			var tool0 = new RsToolData("tool0") { ShowName = true };
			var tool = new RsToolData("tool1") { ShowName = true };
			Station station = Build(plain, coloured, wobj0, wobj, tool0, tool);

			BoundingBox box = plain.Gfx.Shape.GetBoundingBox(-1);
			Assert.Equal(new[] { 0.15, 0.1, 0.1 }, new[] { box.max.x, box.max.y, box.max.z }.Select(v => Math.Round(v, 3)));
			Assert.Equal(Color.Red.ToArgb(), Colour(plain.Gfx.Shape).ToArgb());
			Assert.Equal("T1", Text(plain.Gfx.Shape));
			Assert.Equal(Color.Orange.ToArgb(), Colour(coloured.Gfx.Shape).ToArgb());
			// The reference frame (here the world) is drawn from the target, at half size.
			box = coloured.Gfx.Shape.GetBoundingBox(-1);
			// The shape is in the target's own frame, so the world origin, 1 m back along x, lies
			// at x -1.
			Assert.Equal(new[] { -1, 0.1 }, new[] { box.min.x, box.max.x }.Select(v => Math.Round(v, 3)));

			// wobj0 and tool0 have ShowName set but get an empty label.
			Assert.Equal("", Text(wobj0.Gfx.Shape));
			// The object frame is child 0 with the suffix _of, and the user frame is child 1 with
			// _uf.
			Assert.Equal("wobj2_of", Text(wobj.Gfx.Shape, 0));
			Assert.Equal("wobj2_uf", Text(wobj.Gfx.Shape, 1));
			// The bounds reach z -1, which matches the object frame's 1 m offset from the user
			// frame.
			Assert.Equal(-1, wobj.Gfx.Shape.GetBoundingBox(-1).min.z, 3);
			Assert.Equal("", Text(tool0.Gfx.Shape));
			Assert.Equal("tool1", Text(tool.Gfx.Shape));
			Drop(station);
		}
		[Fact]
		public void OtherObjectsBuildUpdateInPlaceOrFail()
		{
			var light = new Light("L") { Type = LightType.Spot, Enabled = false, Color = Color.Red };
			var markup = new Markup("M", "Hello") { TextColor = Color.FromArgb(10, Color.Blue) };
			var particles = new ParticleSystem("P", new ParticleSystemData());
			var cable = new Cable("C", new[] { Vector3.ZeroVector, new Vector3(1, 0, 0) });
			var cloud = new PointCloud("PC", null);
			var points = new PointCloud("Points", new[] { new Vector3(1, 1, 0), new Vector3(2, 2, 0) });
			var part = new Part("Part");
			part.Gfx.Shape = (IGfxShape)Harness.LoadBox(0.1);
			IGfxShape box = part.Gfx.Shape;
			var conveyor = new Conveyor("Cnv");
			conveyor.Add(new Part("Item")).Gfx.Shape = (IGfxShape)Harness.LoadBox(0.2);
			var window = conveyor.Add(new ConveyorConnection("W"));
			int logged = ApplicationLogger.Messages.Count;
			Station station = Build(light, markup, particles, cable, cloud, points, part, conveyor);

			// The disabled light is drawn dark grey, not in its red.
			Assert.Equal(Color.DarkGray.ToArgb(), Colour(light.Gfx.Shape).ToArgb());
			Assert.Equal("Hello", Text(markup.Gfx.Shape));
			// The markup's text alpha of 10 comes out as 255.
			Assert.Equal(255, Colour(markup.Gfx.Shape).A);
			// The part keeps the very shape it was given.
			Assert.Same(box, part.Gfx.Shape);
			// A point cloud with no points gets no shape.
			Assert.Null(cloud.Gfx.Shape);
			// The points' box, grown by half the point size (1 mm) on each side.
			Assert.Equal(new[] { 0.9995, 2.0005 }, new[] { points.Gfx.Shape.GetBoundingBox(-1).min.x, points.Gfx.Shape.GetBoundingBox(-1).max.y }.Select(v => Math.Round(v, 4)));
			// At least one message was logged while these objects were built.
			Assert.True(ApplicationLogger.Messages.Count > logged);
			// The window spans the conveyor's items (y 0..0.2), padded to a height of 0.5.
			BoundingBox w = window.Gfx.Shape.GetBoundingBox(-1);
			// The items span y 0 to 0.2; -0.15 and 0.35 add 0.15 on each side.
			Assert.Equal(new[] { -0.15, 0.35, 0.5 }, new[] { w.min.y, w.max.y, w.max.z }.Select(v => Math.Round(v, 3)));

			IGfxShape p = particles.Gfx.Shape, c = cable.Gfx.Shape;
			particles.Data = new ParticleSystemData { StartVelocity = new Vector3(0, 0, 5) };
			cable.Positions = new[] { Vector3.ZeroVector, new Vector3(0, 2, 0) };
			// The same shape objects are rewritten in place: an upward start velocity of 5 pushes
			// the bounds above z 4, and the cable now reaches y 2.
			Update();
			Assert.Same(p, particles.Gfx.Shape);
			Assert.True(p.GetBoundingBox(-1).max.z > 4);
			Assert.Same(c, cable.Gfx.Shape);
			Assert.Equal(2, c.GetBoundingBox(-1).max.y, 2);
			// The rewritten cable keeps its Root pick type.
			GraphicView v = Harness.NewView();
			Harness.Show(v, station);
			// This ray goes straight down at y 1, between the cable's ends at y 0 and 2.
			var down = new PickRay { Ray = new Ray(new Vector3(0, 1, 1), -Vector3.ZVector), ProjType = GraphicProjection.Perspective };
			Assert.Equal(new[] { cable.Gfx.GfxId }, Harness.Ui(() => v.Pick(down, PickResultType.Root).Select(r => r.GfxID).ToArray()));
			Harness.Close(v);
			// The second Drop releases Build's reference. With only one point left, the cable
			// loses its shape.
			Drop(station); // Show's reference
			cable.Positions = new[] { Vector3.ZeroVector };
			Update();
			Assert.Null(cable.Gfx.Shape);
			Drop(station);
		}

		[Fact]
		public void PathSegmentsAreDashedLabelledAndBrokenByUnresolvedMoves()
		{
			Project.ActiveProject = Project.ActiveProject; // restarts the speed palette
			var station = Build();
			RsTask task = NewTask(station, 0, 0.2, 0.4, 0.6);
			var path = Show(task, new RsPathProcedure("P") { ShowSpeeds = true },
				Move("P0"), Move("P1", type: MotionType.Joint, name: "MoveJ"), Move("P2", speed: "v200"), Move("Nope"), Move("P3"), Move("P0"));
			IGfxShape shape = path.Gfx.Shape;
			Assert.Equal(3, Segs(shape));
			GfxSegmentData j = Seg(shape, 0), l = Seg(shape, 1), back = Seg(shape, 2);
			// The joint move is dashed and the linear move solid.
			Assert.True(j.dashLength > 0);
			Assert.Equal(0, l.dashLength);
			Assert.Equal(100, l.arrowDist, 0);
			// ShowSpeeds labels segment 1 with its speed.
			Assert.Equal("v200", Text(shape, -1, 1));
			Assert.Equal(3, l.lineWidth);
			// Speeds take palette colours in order of first use, the same speed the same colour.
			Assert.Equal(new GfxColor(Color.FromArgb(255, 255, 109)), j.color);
			Assert.Equal(new GfxColor(Color.FromArgb(182, 219, 255)), l.color);
			// The segment back to P0 uses v100, the same speed as the joint move, so it gets the
			// same colour.
			Assert.Equal(j.color, back.color);
			// A move whose description is not a move description still draws its segment.
			var plain = Show(task, new RsPathProcedure("Q"), Move("P0"), new Undescribed("P1"));
			// The Undescribed move to P1 still yields one segment from P0.
			Assert.Equal(1, Segs(plain.Gfx.Shape));
			Drop(station);
		}

		class Undescribed : RsMoveInstruction
		{
			public Undescribed(string to) : base("MoveX", MotionType.Linear, ("ToPoint", to), ("Speed", "v100"), ("Zone", "fine"), ("WObj", "wobj1")) { }
			public override object GetInstructionDescription() => null;
		}

		[Fact]
		public void CircularMovesGoInTwoDegreeStepsThroughTheirCirclePoint()
		{
			var station = Build();
			RsTask task = NewTask(station, 0);
			// P0 (0, 0), C and P1 (0.1, 0.1) all lie 0.1 from (0, 0.1), so C is on the quarter
			// circle between them.
			task.Add(new RsRobTarget("C")).Gfx.Matrix = new Matrix4(new Vector3(0.1 * Math.Sqrt(0.5), 0.1 * (1 - Math.Sqrt(0.5)), 0));
			task.Add(new RsRobTarget("P1")).Gfx.Matrix = new Matrix4(new Vector3(0.1, 0.1, 0));
			var path = Show(task, new RsPathProcedure("P"), Move("P0"),
				new RsMoveInstruction("MoveC", MotionType.Circular, ("CirPoint", "C"), ("ToPoint", "P1"), ("Speed", "v100"), ("Zone", "fine"), ("WObj", "wobj1")));
			// A quarter turn: the start, 45 steps of 2 degrees, the end.
			Assert.InRange(Seg(path.Gfx.Shape, 0).numVertices, 46, 47);
			Drop(station);
		}
		[Fact]
		public void ZonesAreCappedColouredAndBlended()
		{
			var station = Build();
			RsTask task = NewTask(station, 0, 0.2, 0.4, 0.46, 0.5);
			var path = Show(task, new RsPathProcedure("P") { ZoneVisualization = ZoneVisualization.Effective },
				Move("P0"), Move("P1", "z50"), Move("P2", "z50"), Move("P3", "z50"), Move("P4"));
			IGfxShape shape = path.Gfx.Shape;
			// Half the distance to a neighbour caps the zone: 0.05 stays (white), 0.03 (purple), 0.02 (red).
			var radii = new[] { 0.05, 0.03, 0.02 };
			var colours = new[] { Color.White, Color.Purple, Color.Red };
			for (int i = 0; i < 3; i++)
			{
				using (var zone = new GfxShape(Seg(shape, i).pZone))
				{
					Assert.Equal(Color.FromArgb(92, colours[i]).ToArgb(), Colour(zone).ToArgb());
					// The zone's x extent is its diameter.
					Assert.Equal(2 * radii[i], zone.GetBoundingBox(-1).max.x - zone.GetBoundingBox(-1).min.x, 2);
				}
			}
			// The corner at P1 is blended: the straight move gets the curve's first half.
			Assert.True(Seg(shape, 0).numVertices > 2);
			Drop(station);
		}

		[Fact]
		public void SetBrushEventsSplitSegmentsAndPlaceFrames()
		{
			var station = Build();
			RsTask task = NewTask(station, 0, 0.2);
			var ctrl = (RsIrc5Controller)task.Parent;
			ctrl.BrushIndicatorColors[1] = Color.Red;
			ctrl.BrushIndicatorColors[2] = Color.Blue;
			var paint = Move("P1", name: "PaintL");
			((RsMoveInstructionDescription)paint.GetInstructionDescription()).UseBrush = true;
			var set1 = new RsActionInstruction("SetBrush", ("BrushNumber", "1"));
			// X is in mm along the work object, which sits at x 1. The move runs from world x 1 to
			// 1.2, so the planes fall at 1.1, 1.205 and 1.5.
			var set2 = new RsActionInstruction("SetBrush", ("BrushNumber", "2"), ("X", "100"));
			var set3 = new RsActionInstruction("SetBrush", ("BrushNumber", "2"), ("X", "205"));
			var set4 = new RsActionInstruction("SetBrush", ("BrushNumber", "2"), ("X", "500"));
			var path = Show(task, new RsPathProcedure("P"), Move("P0"), set1, set2, set3, set4, paint);
			IGfxShape shape = path.Gfx.Shape;
			// The plane at 1.1 splits the move into a brush 1 (red) part and a brush 2 (blue)
			// part.
			Assert.Equal(2, Segs(shape));
			GfxSegmentData a = Seg(shape, 0), b = Seg(shape, 1);
			Assert.Equal(new GfxColor(Color.Red), a.color);
			Assert.Equal(new GfxColor(Color.Blue), b.color);
			Assert.Equal(3, a.lineWidth);
			Assert.Equal(TrigValidity.None, set2.TrigValidity);
			Assert.Equal(1.1, set2.Gfx.Matrix.Translation.x, 3);
			Assert.Equal(Color.White.ToArgb(), Colour(shape, set2.Gfx.GfxId).ToArgb());
			// A plane the move does not cross is placed at its end if within 10 mm of it, else dropped.
			Assert.Equal(TrigValidity.OccursOnMoveTo, set3.TrigValidity);
			// The plane at 1.205 lies 5 mm past the end at 1.2, within 10 mm, so it is kept and
			// occurs on the move.
			Assert.Equal(1.205, set3.Gfx.Matrix.Translation.x, 4);
			Assert.Equal(Color.Red.ToArgb(), Colour(shape, set3.Gfx.GfxId).ToArgb());
			// The plane at 1.5 is 300 mm past the end, so it is dropped.
			Assert.Equal(TrigValidity.None, set4.TrigValidity);
			// The freehand range covers the move's 0 to 0.2 from the work object origin at x 1.
			Assert.Equal(new[] { 0, 0.2 }, new[] { set2.FreehandMin, set2.FreehandMax }.Select(v => Math.Round(v, 6)));
			Assert.Equal(1, set2.FreehandRef.Translation.x, 3);
			Drop(station);
		}
	}
}
