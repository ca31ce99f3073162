// Stand-in for the host program's API: the view-related types of ABB.Robotics.RobotStudio.Stations.Forms
// (view base control, graphic control, capabilities, view enums, rectangle events), only what the
// graphics service uses. TemporaryGraphic(Collection) live in TemporaryGraphics.cs.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ABB.Robotics.RobotStudio.Stations.Forms
{
	/// <summary>Base control of the graphics views.</summary>
	public class GraphicViewBase : Control
	{
	}

	/// <summary>The host control that shows a graphics view.</summary>
	public class GraphicControl
	{
		readonly GraphicViewBase _view;

		public GraphicControl(GraphicViewBase view) { _view = view; }

		public GraphicViewBase GetView() => _view;

		/// <summary>The control the user works in; set by the start.</summary>
		public static GraphicControl ActiveGraphicControl { get; set; }

		/// <summary>The capabilities of the graphics service in use (default when none is set).</summary>
		public static GraphicCapabilities Capabilities => global::RobotStudio.API.Internal.ApiServices.Graphics?.Caps ?? default;
	}

	public struct GraphicCapabilities
	{
		public bool SupportsAdvancedLighting;
		public int MaxMultiSampleCount;
		public int MaxTextureSize;
	}

	public enum GraphicDetailLevel { Fine = 0 }

	public enum GraphicRepresentation { Standard = 0 }

	public enum GraphicStereoMode { None = 0, Anaglyph = 1, OculusRift = 2, OculusVr = 2, HTCVive = 3, OpenVR = 3 }

	/// <summary>What a snap looks for on a shape (passed through to the engine).</summary>
	public enum SnapMode { Center = 3 }

	public class MouseRectangleEventArgs : EventArgs
	{
		public MouseRectangleEventArgs(Rectangle rectangle, Keys[] keys) { Rectangle = rectangle; Keys = keys; }
		public Rectangle Rectangle { get; }
		/// <summary>The keys held while the rectangle was drawn.</summary>
		public Keys[] Keys { get; }
	}

	public delegate void MouseRectangleEventHandler(object sender, MouseRectangleEventArgs e);
}
