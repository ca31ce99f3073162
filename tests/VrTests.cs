/*
 * Exercises stereo modes and VR sessions against a fake headset. The GFX_HEADSET and GFX_PAD
 * environment variables pick the headset and the gamepad buttons, and GfxEngine test exports
 * inject VR state or tracking data and read back counters, haptics and stereo settings. Settle
 * runs forced render passes so work the render thread posts to the UI has run before a check. InVr
 * and Restore turn stereo off, clear the injected state and close the view whatever the outcome.
 * Several tests suspend the view's redraws and hand the session each frame themselves.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;
using G = ABB.Robotics.RobotStudio.Stations.Forms.TemporaryGraphicType;
using static ABB.Robotics.RobotStudio.Stations.Forms.GraphicStereoMode;

namespace Graphics.Tests
{
	public class VrTests
	{
		/// <summary>
		/// The same native entry point is imported twice: once taking a raw pointer so callers can
		/// pass IntPtr.Zero, and once taking the tracking struct by reference.
		/// </summary>
		[DllImport("GfxEngine")] static extern void Test_SetVrState(uint ovr, IntPtr tracking);
		[DllImport("GfxEngine", EntryPoint = "Test_SetVrState")] static extern void SetVrState(uint ovr, ref GfxInteropOpenVRTrackingData d);
		[DllImport("GfxEngine")] static extern int Test_LastHaptics(out float l, out float r);
		/// <summary>
		/// The return value is a running count that the Oculus tests compare before and after; the
		/// out values give the toggle count, the pushed controller-shape count and the last stereo
		/// settings.
		/// </summary>
		[DllImport("GfxEngine")] static extern int Test_OvrCounts(out int toggles, out int ctrlShapes, out GfxStereoSettings stereo);

		/// <summary>
		/// An empty subclass lets the picker test build a session without entering stereo.
		/// </summary>
		class Session : VrSession { }

		static readonly Matrix4 Id = Matrix4.Identity;

		static void SetTracking(GfxInteropOpenVRTrackingData d) => SetVrState(0, ref d);

		static void Headset(string h) => Environment.SetEnvironmentVariable("GFX_HEADSET", h);

		static void Stereo(GraphicView v, GraphicStereoMode m) => Harness.Ui(() => v.StereoMode = m);

		/// <summary>
		/// Null clears the variable; otherwise the button value is followed by six zero fields.
		/// </summary>
		static void Pad(string buttons) => Environment.SetEnvironmentVariable("GFX_PAD", buttons == null ? null : buttons + ",0,0,0,0,0,0");

		// Render passes, each followed by what it posted to the UI.
		static void Settle(GraphicView view)
		{
			for (int i = 0; i < 3; i++)
			{
				view.Redraw(true, true);
				Harness.Ui(() => { });
			}
		}

		// A controller at p whose -Z axis points along dir.
		static Matrix4 Pointing(Vector3 p, Vector3 dir)
		{
			// Builds a right-handed frame with z = -dir and x = Z × z. For dir = X: z = (-1, 0,
			// 0), x = (0, -1, 0) and y = z × x = (0, 0, 1). dir must not be parallel to Z, or the
			// cross product is zero.
			Vector3 z = -dir.Normalized(), x = Vector3.ZVector.Cross(z).Normalized();
			return new Matrix4(x, z.Cross(x), z, p);
		}

		/// <summary>
		/// Only the right controller is marked available; the left one gets just the identity
		/// transform.
		/// </summary>
		static GfxInteropOpenVRTrackingData Tracking(Matrix4 head, Matrix4 right, bool touchPad = false, bool idle = false)
		{
			var d = new GfxInteropOpenVRTrackingData { HeadTransform = new GfxMatrix4(head, true), Idle = idle };
			d.LeftController.Transform = new GfxMatrix4(Id, true);
			d.RightController = new GfxInteropOpenVRControllerData { Transform = new GfxMatrix4(right, true), Available = true, TouchPadPressed = touchPad };
			return d;
		}

		/// <summary>
		/// Redraws resume and stereo is left and settled before the injected VR state and headset
		/// variable are cleared.
		/// </summary>
		static void Restore(GraphicView view)
		{
			Harness.Ui(() => view.SuspendRedraw = false);
			Stereo(view, None);
			Settle(view);
			Test_SetVrState(0, IntPtr.Zero);
			Headset(null);
			Harness.Close(view);
		}

		// The view is restored and closed even on failure.
		static void InVr(Action<GraphicView> body)
		{
			GraphicView view = Harness.NewView();
			try { body(view); }
			finally { Restore(view); }
		}

		[Fact]
		public void StereoModesAreAvailableByHeadsetAndLighting()
		{
			Func<GraphicStereoMode, bool> ok = Harness.Service.IsStereoModeAvailable;
			try
			{
				// Encodes whether Anaglyph, OculusVr and OpenVR are available as three digits:
				// with no headset only Anaglyph is available, each headset adds its own mode, and
				// without advanced lighting none is.
				Func<string> all = () => string.Concat(new[] { Anaglyph, OculusVr, OpenVR }.Select(m => ok(m) ? 1 : 0));
				Assert.Equal("100", all());
				Headset("oculus");
				Assert.Equal("110", all());
				Headset("openvr");
				Assert.Equal("101", all());
				Harness.SetAdvancedLighting(false);
				Assert.Equal("000", all());
			}
			finally
			{
				Harness.SetAdvancedLighting(true);
				Headset(null);
			}
		}

		[Fact]
		public void StereoModeRendersContinuouslyOnOneViewAtATime()
		{
			GraphicView view = Harness.NewView(), other = Harness.NewView();
			try
			{
				Harness.Ui(() => view.SimpleLighting = true);
				// OculusVr without an Oculus headset is refused: the mode stays None and
				// SimpleLighting is untouched.
				Stereo(view, OculusVr);
				Assert.Equal(None, view.StereoMode);
				Assert.True(view.SimpleLighting);

				// Not continuous: an unforced pass draws nothing.
				Harness.Settle(view);

				// Anaglyph makes this view the one active stereo view and turns SimpleLighting
				// off, and a second view then cannot enter stereo.
				Stereo(view, Anaglyph);
				Assert.Same(view, GraphicView.ActiveStereoView);
				Assert.False(view.SimpleLighting);
				Assert.Throws<InvalidOperationException>(() => other.StereoMode = Anaglyph);

				// Continuous: passes draw with nobody asking.
				view.GetAndResetRedrawCount();
				int drawn = 0;
				// Each read resets the count, so the sum over the polls must pass five.
				Assert.True(Harness.Until(() => (drawn += view.GetAndResetRedrawCount()) > 5));
			}
			finally
			{
				Harness.Close(other);
				Restore(view);
			}
			Assert.Null(GraphicView.ActiveStereoView);
		}

		[Fact]
		public void OculusInputRecentresAndFliesToTheNextViewpoint() => InVr(view =>
		{
			Headset("oculus");
			Station station = Harness.NewStation();
			Camera cam2 = station.Add(new Camera("Camera2"));
			cam2.SetView(new Vector3(1, 0, 0), new Vector3(1, -3, 1), Vector3.ZVector);
			Stereo(view, OculusVr);
			Settle(view);
			int before = Test_OvrCounts(out _, out _, out _);
			// Each cycle expects the view at the next station camera, wrapping from cam2 back to
			// the first, and raises the returned count by two, so six over three cycles.
			foreach (Camera expected in new[] { station.Cameras[0], cam2, station.Cameras[0] })
			{
				Test_SetVrState(0x100000, IntPtr.Zero);
				Settle(view);
				Assert.True((view.LookFrom - expected.LookFrom).Length() < 1e-3);
				Assert.True((view.LookAt - expected.LookAt).Length() < 1e-3);
				Test_SetVrState(0x1, IntPtr.Zero);
				Settle(view);
			}
			Assert.Equal(before + 6, Test_OvrCounts(out _, out _, out _));
		});

		[Fact]
		public void OculusGamepadRecentresAndTogglesDebugOnlyInDeveloperBuild()
		{
			Harness.CloseAll();
			Headset("oculus");
			Pad("0");
			GraphicView view = Harness.NewView();
			try
			{
				Stereo(view, OculusVr);
				Settle(view);
				int recentres = Test_OvrCounts(out int toggles, out _, out _);
				Pad("16384");
				Settle(view);
				Assert.Equal(recentres + 1, Test_OvrCounts(out _, out _, out _));
				// The same press is made in each build, each after releasing all buttons; only the
				// Developer press toggles, so toggles rise by one.
				foreach (string tag in new[] { "Release", "Developer" })
				{
					ApiConfiguration.BuildTag = tag;
					Pad("0");
					Settle(view);
					Pad("8192");
					Settle(view);
				}
				Test_OvrCounts(out int toggled, out _, out _);
				Assert.Equal(toggles + 1, toggled);
			}
			finally
			{
				ApiConfiguration.BuildTag = "Release";
				Pad(null);
				Restore(view);
			}
		}

		/// <summary>
		/// Counts the Update calls the session makes on its active input mode.
		/// </summary>
		class CountingMode : VrInputMode
		{
			public int Count;
			public override void Update(VrSession session) => Count++;
		}

		/// <summary>
		/// Tracking is injected before stereo is entered; the session is returned after asserting
		/// that it is an OpenVrSession.
		/// </summary>
		static OpenVrSession EnterOpenVr(GraphicView view, Matrix4 head)
		{
			Headset("openvr");
			SetTracking(Tracking(head, Id));
			Stereo(view, OpenVR);
			Settle(view);
			return Assert.IsType<OpenVrSession>(VrEnvironment.Session);
		}

		// On the UI thread, which redraws the teleport each frame.
		static G[] Types(TemporaryGraphicCollection c) => Harness.Ui(() => c.Graphics.Select(g => g.Type).ToArray());

		[Fact]
		public void OpenVrSessionFollowsTrackingDrawsPointerAndSendsHapticsOnce()
		{
			Harness.NewStation();
			GraphicView view = Harness.NewView();
			var options = new (string, object)[] { ("Graphics.Rift.Mirror", false), ("Graphics.Rift.Quality", 50), ("Graphics.Stereo.DisableAA", false) };
			var saved = options.Select(o => (o.Item1, Options.GetValue("RobotStudio", o.Item1))).ToArray();
			try
			{
				// Session starts acquire their models on the render thread while the host updates
				// every model on the UI thread.
				int thrown = 0;
				// started serves as the host thread's stop flag and is accessed through Volatile;
				// thrown is read only after Join.
				bool started = false;
				var host = new Thread(() =>
				{
					while (!Volatile.Read(ref started))
						try { Harness.Ui(() => Harness.Service.UpdateGraphics(null, true)); }
						catch (Exception) { thrown++; }
				});
				host.Start();
				try
				{
					for (int i = 0; i < 100; i++)
					{
						EnterOpenVr(view, Id);
						Stereo(view, None);
					}
				}
				finally
				{
					Volatile.Write(ref started, true);
					host.Join();
				}
				Assert.Equal(0, thrown);

				foreach (var o in options)
					Options.SetValue("RobotStudio", o.Item1, o.Item2);
				var head = new Matrix4(new Vector3(0.3, 0.2, 1.7));
				OpenVrSession session = EnterOpenVr(view, head);
				Test_OvrCounts(out _, out int shapes, out GfxStereoSettings stereo);
				// Quality 50 arrives as 0.5, and DisableAA false arrives as AllowMultiSampling
				// true.
				Assert.Equal((false, 0.5f, true), (stereo.RiftMirror, stereo.RiftQuality, stereo.AllowMultiSampling));
				Assert.True((session.Headset.Transform.Translation - head.Translation).Length() < 1e-6);
				Assert.Equal(new[] { G.Sphere, G.Cone }, Types(session.RightController.TemporaryGraphics));

				// Test_LastHaptics returns how many pulses were sent; one request must send
				// exactly one, with 0.5 on the right.
				int sent = Test_LastHaptics(out _, out _);
				session.RightController.HapticFeedback(0.5);
				Settle(view);
				Assert.Equal(sent + 1, Test_LastHaptics(out _, out float right));
				Assert.Equal(0.5f, right);

				// A new controller shape is pushed once, and only once one was given.
				session.UpdateControllerShape(IntPtr.Zero, Id);
				Settle(view);
				// The session keeps the bare pointer until a pass pushes it: the shape must live till then.
				IGfxShape controller = (IGfxShape)Harness.LoadBox(0.1);
				session.UpdateControllerShape(controller.NativeShape, Id);
				Settle(view);
				GC.KeepAlive(controller);
				Test_OvrCounts(out _, out int pushed, out _);
				Assert.Equal(shapes + 1, pushed);

				Stereo(view, None);
				Settle(view);
				Assert.Null(VrEnvironment.Session);
			}
			finally
			{
				foreach (var o in saved)
					Options.SetValue("RobotStudio", o.Item1, o.Item2);
				Restore(view);
			}
		}

		[Fact]
		public void OpenVrSessionHalvesIdleUpdatesAndDropsFramesBeyondFour() => InVr(view =>
		{
			Harness.NewStation();
			OpenVrSession session = EnterOpenVr(view, Id);
			var mode = new CountingMode();
			session.ActiveInputMode = mode;
			// Redraws are suspended and the UI queue drained, so only the frames given below reach
			// the mode.
			Harness.Suspend(view);
			Harness.Ui(() => { });

			int n = mode.Count;
			for (int i = 0; i < 10; i++)
			{
				// Ten idle frames must give five updates, one for every second idle frame.
				session.OnTrackingData(Tracking(Id, Id, idle: true));
				Harness.Ui(() => { });
			}
			Assert.Equal(n + 5, mode.Count);

			// The gate blocks the UI thread while ten frames arrive; once it is released only four
			// updates run.
			var gate = new ManualResetEvent(false);
			view.BeginInvoke((Action)(() => gate.WaitOne()));
			n = mode.Count;
			for (int i = 0; i < 10; i++)
				session.OnTrackingData(Tracking(Id, Id));
			gate.Set();
			Harness.Ui(() => { });
			Assert.Equal(n + 4, mode.Count);
		});

		[Fact]
		public void VrTeleporterMovesTheViewToAValidTargetOnRelease() => InVr(view =>
		{
			Station station = Harness.NewStation();
			var head = new Matrix4(new Vector3(0.2, 0.1, 1.7));
			var hand = new Vector3(0, 0, 1.5);
			// level points along X from 1.5 m up; down points along (1, 0, -1), 45 degrees below
			// level.
			Matrix4 level = Pointing(hand, Vector3.XVector), down = Pointing(hand, new Vector3(1, 0, -1));
			Func<G[]> drawn = () => Types(station.TemporaryGraphics);
			OpenVrSession session = EnterOpenVr(view, head);
			// From here the test hands the session each frame, as a render pass does.
			Harness.Suspend(view);
			Action<Matrix4, bool> frame = (right, pad) =>
			{
				session.OnTrackingData(Tracking(head, right, touchPad: pad));
				Harness.Ui(() => { });
			};
			Vector3 from = view.LookFrom, at = view.LookAt;

			// Level: the arc lands about 5 m away, outside the station's box grown by 2 m.
			frame(level, true);
			var held = Stopwatch.StartNew();
			// Holds the pad past 250 ms; the wait's result is not checked.
			Harness.Until(() => held.ElapsedMilliseconds > 250);
			frame(level, true);
			Assert.Equal(new[] { G.LineStrip, G.Circle, G.Line, G.Line }, drawn());
			// Releasing over an invalid target clears the graphics and leaves the view where it
			// was.
			frame(level, false);
			Assert.Empty(drawn());
			Assert.True((view.LookFrom - from).Length() < 1e-6);

			// Downwards: invalid for the first 250 ms, then valid.
			frame(down, true);
			Assert.Contains(G.Line, drawn());
			Assert.True(Harness.Until(() => { frame(down, true); return drawn().Contains(G.SurfaceCircle); }));
			Assert.Equal(new[] { G.LineStrip, G.Circle, G.SurfaceCircle }, drawn());
			// Graphic 1 is the circle; its position, dropped to z = 0, is the landing point.
			Vector3 target = Harness.Ui(() => station.TemporaryGraphics.Graphics[1].Transform.Translation);
			target.z = 0;

			frame(down, false);
			// The eye moves by the landing point minus the head position, with its height set to
			// 0, and the target keeps its offset from the eye.
			Vector3 expected = from + (target - head.Translation);
			expected.z = 0;
			Assert.True((view.LookFrom - expected).Length() < 1e-3);
			Assert.True((view.LookAt - (expected + (at - from))).Length() < 1e-3);
		});

		[Fact]
		public void VrPickerKeepsThePickedPartWhileTheTriggerIsHeld()
		{
			Station station = Harness.NewStation();
			Part part = station.GraphicComponents.OfType<Part>().Single();
			Part link = station.Add(new Mechanism("Mech")).Add(new Part("Link"));
			link.Gfx.Shape = (IGfxShape)Harness.LoadBox(0.1);
			link.Gfx.Matrix = new Matrix4(new Vector3(1, 0, 0));
			var session = new Session();
			var picker = new VrPicker();
			Action<double, bool> point = (x, trigger) =>
			{
				VrInternal.UpdateControllerData(session.RightController,
					new Matrix4(new Vector3(x, 0.05, 0.05) - OpenVrSession.RelativePointerPosition), true, trigger, false, false, new Vector2());
				picker.Update(session);
			};
			Func<float> haptic = () => VrInternal.GetAndClearHapticFeedback(session.RightController);

			// Hovering over the station's part tracks it and asks for a full-strength pulse.
			point(0.05, false);
			Assert.Same(part, picker.TrackedPart);
			Assert.Equal(1f, haptic());
			// While the trigger is held the picked part stays, even when the pointer moves away to
			// x = 5.
			point(0.05, true);
			point(5, true);
			Assert.Same(part, picker.PickedPart);
			point(5, false);
			Assert.Null(picker.PickedPart);
			Assert.Null(picker.TrackedPart);
			Assert.Equal(0f, haptic());

			// The mechanism link at x = 1 is picked only after PickMechanisms is set; the trigger
			// is released in between so the next press starts a new pick.
			point(1.05, true);
			Assert.Null(picker.PickedPart);
			point(1.05, false);
			picker.PickMechanisms = true;
			point(1.05, true);
			Assert.Same(link, picker.PickedPart);

			picker.PickMechanisms = false;
			// A part that is not detectable is not tracked.
			part.Detectable = false;
			point(0.05, false);
			Assert.Null(picker.TrackedPart);
		}
	}
}
