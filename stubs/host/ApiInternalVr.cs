// Stand-in for the host program's API: the RobotStudio.API.Internal VR session types, plain
// holders of the tracking data the graphics service feeds in.
using System.Collections.Generic;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.API.Internal
{
	public class VrTrackedDevice
	{
		public Matrix4 Transform { get; internal set; } = Matrix4.Identity;
	}

	public class VrHeadset : VrTrackedDevice { }

	public class VrController : VrTrackedDevice
	{
		internal float _hapticFeedback;

		public bool TriggerPressed { get; internal set; }
		public bool TouchPadPressed { get; internal set; }
		public TemporaryGraphicCollection TemporaryGraphics { get; } = new TemporaryGraphicCollection();

		/// <summary>Requests a pulse of the given strength; the session sends it with the next frame.</summary>
		public void HapticFeedback(double strength)
		{
			lock (this)
				_hapticFeedback = (float)strength;
		}
	}

	/// <summary>What the controllers do this frame (e.g. pick, move); run by the session.</summary>
	public abstract class VrInputMode
	{
		public abstract void Update(VrSession session);
	}

	public interface IVrUserInterfaceService
	{
		/// <summary>True when the VR user interface consumed this frame's input.</summary>
		bool Update();
	}

	public abstract class VrSession
	{
		VrInputMode _activeInputMode;

		public VrController LeftController { get; } = new VrController();
		public VrController RightController { get; } = new VrController();
		public VrHeadset Headset { get; } = new VrHeadset();

		public VrInputMode ActiveInputMode
		{
			get { return _activeInputMode; }
			set { _activeInputMode = value; OnInputModeChanged(); }
		}

		protected virtual void OnInputModeChanged() { }
	}

	public static class VrEnvironment
	{
		public static VrSession Session { get; internal set; }
	}

	public static class VrInternal
	{
		static readonly Dictionary<TemporaryGraphicCollection, IApiGfxModel> _tempModels = new Dictionary<TemporaryGraphicCollection, IApiGfxModel>();

		public static IVrUserInterfaceService UserInterfaceService { get; set; }

		public static void StartSession(VrSession session)
		{
			VrEnvironment.Session = session;
		}

		public static void EndSession()
		{
			VrEnvironment.Session = null;
		}

		public static void UpdateHeadsetData(VrHeadset headset, Matrix4 transform)
		{
			headset.Transform = transform;
		}

		public static void UpdateControllerData(VrController controller, Matrix4 transform, bool available,
			bool triggerPressed, bool touchPadPressed, bool touchPadTouched, Vector2 touchPadPosition)
		{
			controller.Transform = transform;
			controller.TriggerPressed = triggerPressed;
			controller.TouchPadPressed = touchPadPressed;
		}

		public static float GetAndClearHapticFeedback(VrController controller)
		{
			lock (controller)
			{
				float value = controller._hapticFeedback;
				controller._hapticFeedback = 0;
				return value;
			}
		}

		/// <summary>The graphics model of a temporary graphics collection, acquired once per collection.</summary>
		public static IApiGfxModel GetTempGfxModel(TemporaryGraphicCollection collection)
		{
			lock (_tempModels)
			{
				IApiGfxModel model;
				if (!_tempModels.TryGetValue(collection, out model))
					_tempModels.Add(collection, model = ApiServices.Graphics.AcquireGfxModel(collection));
				return model;
			}
		}
	}
}
