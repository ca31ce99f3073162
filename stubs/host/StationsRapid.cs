// Stand-in for the host program's API: the robot program objects of ABB.Robotics.RobotStudio.Stations
// (controller, task, data declarations, targets, paths and their instructions). A task holds its
// data declarations and paths as children; instructions hold their arguments by name, as in the
// robot language (e.g. MoveL ToPoint:=p10, Speed:=v1000, Zone:=z10, WObj:=wobj1).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ABB.Robotics.Math;

namespace ABB.Robotics.RobotStudio.Stations
{
	public enum MotionType { Joint, Linear, Circular }

	public enum AxisDirection { X, Y, Z, MinusX, MinusY, MinusZ }

	public enum ZoneVisualization { None, Programmed, Effective }

	[Flags]
	public enum TrigValidity { None = 0, OccursOnMoveTo = 1, OccursOnCorner = 2, InMoveToButNotOnGoal = 4 }

	public class RsIrc5Controller : StationObject
	{
		public RsIrc5Controller(string name) : base(name, false) { }

		public BrushColorCollection BrushIndicatorColors { get; } = new BrushColorCollection();
	}

	/// <summary>Indicator colour per brush number.</summary>
	public class BrushColorCollection
	{
		readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

		public bool Contains(int brush) => _colors.ContainsKey(brush);
		public Color this[int brush] { get => _colors[brush]; set => _colors[brush] = value; }
	}

	/// <summary>A program task; its matrix is the frame its data and paths are in.</summary>
	public class RsTask : StationObject
	{
		public RsTask(string name) : base(name, false) { }

		public IEnumerable<RsDataDeclaration> DataDeclarations => Children<RsDataDeclaration>();

		/// <summary>
		/// Resolves the data a move names, looked up in moduleName first, then in the whole task:
		/// ToPoint (robtarget) or ToJointPos (jointtarget), CirPoint (a robtarget goes to circPos2,
		/// the arc's middle point, a joint target to circPos), WObj (default wobj0), the zone
		/// radius in mm (returned in zoneSize: a zonedata declaration, "fine" or zN) and the Speed
		/// argument as written. False when the move's target is not declared.
		/// </summary>
		public bool GetGeometricDeclarations(string moduleName, RsMoveInstruction instruction,
			out RsDataDeclaration circPos, out RsDataDeclaration circPos2, out RsRobTarget toRef,
			out RsWorkObject toWObj, out RsJointTarget toJoint, out double zoneSize, out string speed)
		{
			string Arg(string name) => instruction.GetArgumentList().RoutineArguments.FirstOrDefault(a => a.Enabled && a.Name == name)?.Value;
			RsDataDeclaration Find(string name)
			{
				if (name == null) return null;
				var found = DataDeclarations.Where(d => d.Name == name).ToList();
				return found.FirstOrDefault(d => d.ModuleName == moduleName) ?? found.FirstOrDefault();
			}

			toRef = Find(Arg("ToPoint")) as RsRobTarget;
			toJoint = Find(Arg("ToJointPos")) as RsJointTarget;
			RsDataDeclaration cir = Find(Arg("CirPoint"));
			circPos2 = cir as RsRobTarget;
			circPos = circPos2 == null ? cir : null;
			toWObj = Find(Arg("WObj") ?? "wobj0") as RsWorkObject;
			speed = Arg("Speed");

			string zone = Arg("Zone");
			RsDataDeclaration zoneData = Find(zone);
			string[] fields = zoneData?.DataType == "zonedata" ? zoneData.Value?.Trim('[', ']').Split(',') : null;
			if (fields == null || fields.Length < 2 || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out zoneSize))
				if (zone == null || zone.Length < 2 || zone[0] != 'z' || !double.TryParse(zone.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out zoneSize))
					zoneSize = 0; // fine
			return toRef != null || toJoint != null;
		}
	}

	/// <summary>Data declared in a task; Value is the initial value as written (e.g. "[FALSE,25,40,40,10,35,5]").</summary>
	public class RsDataDeclaration : StationObject
	{
		public RsDataDeclaration(string name, string dataType, string moduleName = null) : base(name)
		{
			DataType = dataType;
			ModuleName = moduleName;
		}

		public string DataType { get; }
		/// <summary>Null: declared in the task as a whole.</summary>
		public string ModuleName { get; set; }
		public string Value { get; set; }
	}

	/// <summary>A robtarget; its matrix is relative to the work object of the moves that use it.</summary>
	public class RsRobTarget : RsDataDeclaration
	{
		public RsRobTarget(string name, string moduleName = null) : base(name, "robtarget", moduleName) { }
	}

	/// <summary>A joint target; its matrix is the tool position it gives, in the task's frame.</summary>
	public class RsJointTarget : RsDataDeclaration
	{
		bool _showName;
		double _frameSize = 0.1;

		public RsJointTarget(string name, string moduleName = null) : base(name, "jointtarget", moduleName) { }

		public bool ShowName { get => _showName; set => Set(ref _showName, value); }
		public double FrameSize { get => _frameSize; set => Set(ref _frameSize, value); }
	}

	/// <summary>A work object; its matrix is UserFrame × ObjectFrame, updated when either changes.</summary>
	public class RsWorkObject : RsDataDeclaration
	{
		bool _showName;
		double _frameSize = 0.1;

		public RsWorkObject(string name, string moduleName = null) : base(name, "wobjdata", moduleName)
		{
			UserFrame = new Transform(UpdateMatrix);
			ObjectFrame = new Transform(UpdateMatrix);
		}

		public Transform UserFrame { get; }
		public Transform ObjectFrame { get; }
		public bool ShowName { get => _showName; set => Set(ref _showName, value); }
		public double FrameSize { get => _frameSize; set => Set(ref _frameSize, value); }

		void UpdateMatrix()
		{
			Gfx.Matrix = UserFrame.Matrix * ObjectFrame.Matrix;
			Notify(GfxChange.PropertyValue, null);
		}
	}

	public class RsToolData : RsDataDeclaration
	{
		bool _showName;
		double _frameSize = 0.1;

		public RsToolData(string name, string moduleName = null) : base(name, "tooldata", moduleName) { }

		public bool ShowName { get => _showName; set => Set(ref _showName, value); }
		public double FrameSize { get => _frameSize; set => Set(ref _frameSize, value); }
	}

	/// <summary>A target shown in the station; ReferenceFrame is the frame it is given in (e.g. new Transform(wobj.Gfx)).</summary>
	public class RsTarget : StationObject
	{
		AxisDirection _approach = AxisDirection.Z;
		bool _showName, _showReferenceFrame;
		Color _color;
		double _frameSize = 0.1;
		Transform _referenceFrame;

		public RsTarget(string name) : base(name)
		{
			_referenceFrame = new Transform(() => Notify(GfxChange.PropertyValue, null));
		}

		public AxisDirection ApproachVector { get => _approach; set => Set(ref _approach, value); }
		public bool ShowName { get => _showName; set => Set(ref _showName, value); }
		public bool ShowReferenceFrame { get => _showReferenceFrame; set => Set(ref _showReferenceFrame, value); }
		/// <summary>Empty: axes in red, green, blue.</summary>
		public Color Color { get => _color; set => Set(ref _color, value); }
		public double FrameSize { get => _frameSize; set => Set(ref _frameSize, value); }
		public Transform ReferenceFrame { get => _referenceFrame; set => Set(ref _referenceFrame, value); }
	}

	/// <summary>A path; its instructions are its children, drawn in the frame of its task.</summary>
	public class RsPathProcedure : StationObject
	{
		bool _showName, _showSpeeds;
		ZoneVisualization _zoneVisualization;

		public RsPathProcedure(string name, string moduleName = "Module1") : base(name, false) { ModuleName = moduleName; }

		public string ModuleName { get; }
		public IEnumerable<RsInstruction> Instructions => Children<RsInstruction>();
		public bool ShowName { get => _showName; set => Set(ref _showName, value); }
		public bool ShowSpeeds { get => _showSpeeds; set => Set(ref _showSpeeds, value); }
		public ZoneVisualization ZoneVisualization { get => _zoneVisualization; set => Set(ref _zoneVisualization, value); }
	}

	public class RsInstructionArgument
	{
		public RsInstructionArgument(string name, string value) { Name = name; Value = value; }

		public string Name { get; }
		public string Value { get; set; }
		public bool Enabled { get; set; } = true;
	}

	public class RsInstructionArgumentList
	{
		public List<RsInstructionArgument> RoutineArguments { get; } = new List<RsInstructionArgument>();
	}

	/// <summary>An instruction (its name is the routine called) with its arguments.</summary>
	public class RsInstruction : StationObject
	{
		readonly RsInstructionArgumentList _arguments = new RsInstructionArgumentList();

		public RsInstruction(string name, params (string Name, string Value)[] arguments) : base(name)
		{
			foreach (var a in arguments)
				_arguments.RoutineArguments.Add(new RsInstructionArgument(a.Name, a.Value));
		}

		public RsInstructionArgumentList GetArgumentList() => _arguments;

		public virtual object GetInstructionDescription() => null;
	}

	public class RsMoveInstructionDescription
	{
		public RsMoveInstructionDescription(MotionType motionType) { MotionType = motionType; }

		public MotionType MotionType { get; }
		/// <summary>Moves that apply the brush events (SetBrush) queued before them.</summary>
		public bool UseBrush { get; set; }
	}

	public class RsMoveInstruction : RsInstruction
	{
		readonly RsMoveInstructionDescription _description;

		public RsMoveInstruction(string name, MotionType motionType, params (string Name, string Value)[] arguments)
			: base(name, arguments)
		{
			_description = new RsMoveInstructionDescription(motionType);
		}

		public override object GetInstructionDescription() => _description;

		public Color Color { get; set; } = Color.Yellow;
		/// <summary>Line width in pixels.</summary>
		public double Thickness { get; set; } = 2;
	}

	/// <summary>
	/// A non-move instruction (e.g. SetBrush BrushNumber:=1, X:=250). The path display places its
	/// event frame (SetGfxTransform), its trigger validity and freehand reference.
	/// </summary>
	public class RsActionInstruction : RsInstruction
	{
		public RsActionInstruction(string name, params (string Name, string Value)[] arguments) : base(name, arguments) { }

		public bool Visible { get; set; } = true;
		public double FrameSize { get; set; } = 0.05;
		public TrigValidity TrigValidity { get; set; }
		public Matrix4 FreehandRef { get; private set; } = Matrix4.Identity;
		public double FreehandMin { get; private set; }
		public double FreehandMax { get; private set; }

		public void SetFreehandRef(Matrix4 frame, double min, double max)
		{
			FreehandRef = frame;
			FreehandMin = min;
			FreehandMax = max;
		}

		public void SetGfxTransform(Matrix4 matrix) => Gfx.Matrix = matrix;
	}
}
