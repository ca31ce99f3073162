// Stand-in for the host program's API: RobotStudio.API.Internal services, configuration,
// navigation view states and the plain data types the graphics service exchanges with the host.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.API.Internal
{
	/// <summary>Services the host hands out; the start sets Graphics.</summary>
	public static class ApiServices
	{
		public static IApiGfxService Graphics { get; set; }
	}

	public static class ApiConfiguration
	{
		public static string BuildTag { get; set; } = "Release";

		/// <summary>The "Data" folder next to the host API assembly.</summary>
		public static string DataDirectory
		{
			get { return Path.Combine(Path.GetDirectoryName(typeof(ApiConfiguration).Assembly.Location), "Data"); }
		}
	}

	public static class RobotStudioAPI
	{
		public static string DataDirectory
		{
			get { return ApiConfiguration.DataDirectory; }
		}
	}

	/// <summary>Prints each usage entry.</summary>
	public static class UsageLogger
	{
		public static void Log(string key, string value)
		{
			Console.WriteLine("Usage " + key + ": " + value);
		}
	}

	public static class GfxHelper
	{
		/// <summary>Hands the freehand reference (frame and argument range) to the instruction.</summary>
		public static void SetFreehandRef(this RsActionInstruction instruction, Matrix4 frame, double min, double max)
		{
			instruction.SetFreehandRef(frame, min, max);
		}
	}

	/// <summary>
	/// Base of the mouse/keyboard navigation modes. The view picks the state whose KeyStates match
	/// the held buttons, modifiers and keys (highest Priority first).
	/// </summary>
	public class GfxViewState
	{
		public List<KeyState> KeyStates { get; } = new List<KeyState>();
		public Cursor Cursor { get; protected set; }
		public int Priority { get; protected set; }
		public bool CaptureMouse { get; protected set; } = true;
		/// <summary>Mouse position at entry; states that move incrementally advance it.</summary>
		public Point OldPos { get; protected set; }

		public virtual void EnterState(IApiGfxView view, Point mousePos, IEnumerable<Keys> keys)
		{
			OldPos = mousePos;
		}

		public virtual void UpdateState(IApiGfxView view, Point mousePos) { }

		public virtual void UpdateState(IApiGfxView view, List<Keys> keys, double elapsed, double total) { }

		public virtual void ExitState(IApiGfxView view, Point mousePos) { }

		/// <summary>
		/// Navigation amount (in mouse-pixel units) for one timer step of a held key: 100 per second
		/// at first, the rate growing linearly with the total time held up to 400 per second after 3 s.
		/// </summary>
		protected double CalcNavAmount(double elapsed, double total)
		{
			return elapsed * 100.0 * System.Math.Min(1.0 + total, 4.0);
		}
	}

	/// <summary>
	/// One binding of a view state: mouse buttons and modifiers that must equal the current ones,
	/// plus optional keys of which at least one must be held (e.g. any arrow key).
	/// </summary>
	public class KeyState
	{
		readonly MouseButtons _buttons;
		readonly Keys _modifiers;
		readonly Keys[] _keys;

		public KeyState(MouseButtons buttons, Keys modifiers = Keys.None, params Keys[] keys)
		{
			_buttons = buttons;
			_modifiers = modifiers;
			_keys = keys ?? new Keys[0];
		}

		public bool Match(MouseButtons buttons, Keys modifierKeys, IEnumerable<Keys> heldKeys)
		{
			return buttons == _buttons && modifierKeys == _modifiers
				&& (_keys.Length == 0 || _keys.Any(heldKeys.Contains));
		}
	}

	public class GfxTexture
	{
		public GfxTexture(IntPtr nativeTexture, bool isCubeMap)
		{
			NativeTexture = nativeTexture;
			IsCubeMap = isCubeMap;
		}

		public IntPtr NativeTexture { get; }
		public bool IsCubeMap { get; }
	}

	public enum GfxBuiltinTexture { Point = 0, Sprite = 1 }

	public class PickRay
	{
		public Ray Ray { get; set; }
		public GraphicProjection ProjType { get; set; }
		public double Radius { get; set; }
		public double SinAngle { get; set; }
		public double PixelConst2 { get; set; }
		public bool UseRadiusForSurf { get; set; }
		public double GridX { get; set; }
		public double GridY { get; set; }
	}

	public struct PickResult
	{
		public int GfxID { get; set; }
		public int BodyID { get; set; }
		public int FaceID { get; set; }
		public PickResultType Type { get; set; }
		public Vector3? Point { get; set; }
		public double Distance { get; set; }
		public bool Topmost { get; set; }
		public Material Material { get; set; }
	}

	[Flags]
	public enum PickResultType
	{
		None = 0, Surface = 1, Transformation = 2, Markup = 4, Root = 8, RsPathProcedureFromGfxId = 0x10,
		BodyMask = 0x1F, FloorMask = 0x100, UCSGridMask = 0x200,
	}

	public struct CollisionResult
	{
		public CollisionType Type;
		public Vector3 Point1;
		public Vector3 Point2;
		/// <summary>Metres.</summary>
		public double Distance;
	}

	[Flags]
	public enum GfxMaterialFilter { Texture = 1 }

	public enum GfxTexCoordOp { Set = 0 }

	[Flags]
	public enum MeshDataTypes
	{
		Vertices = 1, Normals = 2, TexCoords = 4, VertexWeights = 8, VertexWeightIndices = 0x10, CenterPoints = 0x20,
		MidPoints = 0x40, EndPoints = 0x80, TriIndices = 0x100, WireIndices = 0x200, Effects = 0x400, Flags = 0x800,
	}

	public struct MeshInfo
	{
		public int NumBodies, NumFaces, NumVertices, NumTriangles;
	}
}
