using System;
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

namespace Graphics.Tests
{
	public class VrTests
	{
		[DllImport("GfxEngine")] static extern void Test_SetVrState(uint ovr, IntPtr tracking);
		[DllImport("GfxEngine", EntryPoint = "Test_SetVrState")] static extern void SetVrState(uint ovr, ref GfxInteropOpenVRTrackingData d);
		[DllImport("GfxEngine")] static extern int Test_LastHaptics(out float l, out float r);
		[DllImport("GfxEngine")] static extern int Test_OvrCounts(out int toggles, out int ctrlShapes, out GfxStereoSettings stereo);

		class Session : VrSession { }

		static void SetTracking(GfxInteropOpenVRTrackingData d) => SetVrState(0, ref d);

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
			Vector3 z = -dir.Normalized(), x = Vector3.ZVector.Cross(z).Normalized();
			return new Matrix4(x, z.Cross(x), z, p);
		}

		static GfxInteropOpenVRTrackingData Tracking(Matrix4 head, Matrix4 right, bool touchPad = false, bool idle = false)
		{
			var d = new GfxInteropOpenVRTrackingData { HeadTransform = new GfxMatrix4(head, true), Idle = idle };
			d.LeftController.Transform = new GfxMatrix4(Matrix4.Identity, true);
			d.RightController = new GfxInteropOpenVRControllerData { Transform = new GfxMatrix4(right, true), Available = true, TouchPadPressed = touchPad };
			return d;
		}

		static void Restore(GraphicView view)
		{
			Harness.Ui(() => view.StereoMode = GraphicStereoMode.None);
			Settle(view);
			Test_SetVrState(0, IntPtr.Zero);
			Environment.SetEnvironmentVariable("GFX_HEADSET", null);
			Harness.Close(view);
		}

		[Fact]
		public void StereoModesAreAvailableByHeadsetAndLighting()
		{
			Func<GraphicStereoMode, bool> ok = Harness.Service.IsStereoModeAvailable;
			try
			{
				Assert.True(ok(GraphicStereoMode.Anaglyph));
				Assert.False(ok(GraphicStereoMode.OculusVr));
				Assert.False(ok(GraphicStereoMode.OpenVR));
				Environment.SetEnvironmentVariable("GFX_HEADSET", "oculus");
				Assert.True(ok(GraphicStereoMode.OculusVr));
				Assert.False(ok(GraphicStereoMode.OpenVR));
				Environment.SetEnvironmentVariable("GFX_HEADSET", "openvr");
				Assert.True(ok(GraphicStereoMode.OpenVR));
				SetAdvancedLighting(false);
				Assert.False(ok(GraphicStereoMode.Anaglyph));
				Assert.False(ok(GraphicStereoMode.OpenVR));
			}
			finally
			{
				SetAdvancedLighting(true);
				Environment.SetEnvironmentVariable("GFX_HEADSET", null);
			}
		}

		static void SetAdvancedLighting(bool on)
		{
			var f = typeof(GfxService).GetField("_caps", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			var caps = (GraphicCapabilities)f.GetValue(Harness.Service);
			caps.SupportsAdvancedLighting = on;
			f.SetValue(Harness.Service, caps);
		}

		static int RedrawsIn300ms(GraphicView view)
		{
			view.Redraw(true, true);
			view.GetAndResetRedrawCount();
			Thread.Sleep(300);
			return view.GetAndResetRedrawCount();
		}

		[Fact]
		public void StereoModeRendersContinuouslyOnOneViewAtATime()
		{
			GraphicView view = Harness.NewView(), other = Harness.NewView();
			try
			{
				Harness.Ui(() => view.SimpleLighting = true);
				Harness.Ui(() => view.StereoMode = GraphicStereoMode.OculusVr);
				Assert.Equal(GraphicStereoMode.None, view.StereoMode);
				Assert.True(view.SimpleLighting);

				Assert.True(RedrawsIn300ms(view) < 3);

				Harness.Ui(() => view.StereoMode = GraphicStereoMode.Anaglyph);
				Assert.Same(view, GraphicView.ActiveStereoView);
				Assert.False(view.SimpleLighting);
				Assert.Throws<InvalidOperationException>(() => other.StereoMode = GraphicStereoMode.Anaglyph);

				Assert.True(RedrawsIn300ms(view) > 5);
			}
			finally
			{
				Harness.Close(other);
				Restore(view);
			}
			Assert.Null(GraphicView.ActiveStereoView);
		}

		[Fact]
		public void OculusInputRecentresAndFliesToTheNextViewpoint()
		{
			Environment.SetEnvironmentVariable("GFX_HEADSET", "oculus");
			Station station = Harness.NewStation();
			Camera cam2 = station.Add(new Camera("Camera2"));
			cam2.SetView(new Vector3(1, 0, 0), new Vector3(1, -3, 1), Vector3.ZVector);
			GraphicView view = Harness.NewView();
			try
			{
				Harness.Ui(() => view.StereoMode = GraphicStereoMode.OculusVr);
				Settle(view);
				int before = Test_OvrCounts(out _, out _, out _);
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
			}
			finally
			{
				Restore(view);
			}
		}

		[Fact]
		public void OculusGamepadRecentresAndTogglesDebugOnlyInDeveloperBuild()
		{
			Environment.SetEnvironmentVariable("GFX_HEADSET", "oculus");
			Pad("0");
			GraphicView view = Harness.NewView();
			try
			{
				Harness.Ui(() => view.StereoMode = GraphicStereoMode.OculusVr);
				Settle(view);
				int recentres = Test_OvrCounts(out int toggles, out _, out _);
				Pad("16384");
				Settle(view);
				Assert.Equal(recentres + 1, Test_OvrCounts(out _, out _, out _));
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

		class CountingMode : VrInputMode
		{
			public int Count;
			public override void Update(VrSession session) => Count++;
		}

		static OpenVrSession EnterOpenVr(GraphicView view, Matrix4 head)
		{
			Environment.SetEnvironmentVariable("GFX_HEADSET", "openvr");
			SetTracking(Tracking(head, Matrix4.Identity));
			Harness.Ui(() => view.StereoMode = GraphicStereoMode.OpenVR);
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
				foreach (var o in options)
					Options.SetValue("RobotStudio", o.Item1, o.Item2);
				var head = new Matrix4(new Vector3(0.3, 0.2, 1.7));
				OpenVrSession session = EnterOpenVr(view, head);
				Test_OvrCounts(out _, out int shapes, out GfxStereoSettings stereo);
				Assert.Equal((false, 0.5f, true), (stereo.RiftMirror, stereo.RiftQuality, stereo.AllowMultiSampling));
				Assert.True((session.Headset.Transform.Translation - head.Translation).Length() < 1e-6);
				Assert.Equal(new[] { G.Sphere, G.Cone }, Types(session.RightController.TemporaryGraphics));

				int sent = Test_LastHaptics(out _, out _);
				session.RightController.HapticFeedback(0.5);
				Settle(view);
				Assert.Equal(sent + 1, Test_LastHaptics(out _, out float right));
				Assert.Equal(0.5f, right);

				// A new controller shape is pushed once, and only once one was given.
				session.UpdateControllerShape(IntPtr.Zero, Matrix4.Identity);
				Settle(view);
				session.UpdateControllerShape(((IGfxShape)Harness.LoadBox(0.1)).NativeShape, Matrix4.Identity);
				Settle(view);
				Test_OvrCounts(out _, out int pushed, out _);
				Assert.Equal(shapes + 1, pushed);

				Harness.Ui(() => view.StereoMode = GraphicStereoMode.None);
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
		public void OpenVrSessionHalvesIdleUpdatesAndDropsFramesBeyondFour()
		{
			Harness.NewStation();
			GraphicView view = Harness.NewView();
			try
			{
				OpenVrSession session = EnterOpenVr(view, Matrix4.Identity);
				var mode = new CountingMode();
				session.ActiveInputMode = mode;
				Harness.Ui(() => view.SuspendRedraw = true);
				Thread.Sleep(50);
				Harness.Ui(() => { });

				int n = mode.Count;
				for (int i = 0; i < 10; i++)
				{
					session.OnTrackingData(Tracking(Matrix4.Identity, Matrix4.Identity, idle: true));
					Harness.Ui(() => { });
				}
				Assert.Equal(n + 5, mode.Count);

				var gate = new ManualResetEvent(false);
				view.BeginInvoke((Action)(() => gate.WaitOne()));
				n = mode.Count;
				for (int i = 0; i < 10; i++)
					session.OnTrackingData(Tracking(Matrix4.Identity, Matrix4.Identity));
				gate.Set();
				Harness.Ui(() => { });
				Assert.Equal(n + 4, mode.Count);
			}
			finally
			{
				Harness.Ui(() => view.SuspendRedraw = false);
				Restore(view);
			}
		}

		[Fact]
		public void VrTeleporterMovesTheViewToAValidTargetOnRelease()
		{
			Station station = Harness.NewStation();
			GraphicView view = Harness.NewView();
			try
			{
				var head = new Matrix4(new Vector3(0.2, 0.1, 1.7));
				var hand = new Vector3(0, 0, 1.5);
				EnterOpenVr(view, head);
				Vector3 from = view.LookFrom, at = view.LookAt;

				// Level: the arc lands about 5 m away, outside the station's box grown by 2 m.
				SetTracking(Tracking(head, Pointing(hand, Vector3.XVector), touchPad: true));
				Thread.Sleep(300);
				Settle(view);
				Assert.Equal(new[] { G.LineStrip, G.Circle, G.Line, G.Line }, Types(station.TemporaryGraphics));
				SetTracking(Tracking(head, Pointing(hand, Vector3.XVector)));
				Settle(view);
				Assert.Empty(Types(station.TemporaryGraphics));
				Assert.True((view.LookFrom - from).Length() < 1e-6);

				// Downwards: invalid for the first 250 ms, then valid.
				SetTracking(Tracking(head, Pointing(hand, new Vector3(1, 0, -1)), touchPad: true));
				Settle(view);
				Assert.Contains(G.Line, Types(station.TemporaryGraphics));
				Thread.Sleep(300);
				Settle(view);
				Assert.Equal(new[] { G.LineStrip, G.Circle, G.SurfaceCircle }, Types(station.TemporaryGraphics));
				Vector3 target = Harness.Ui(() => station.TemporaryGraphics.Graphics[1].Transform.Translation);
				target.z = 0;

				SetTracking(Tracking(head, Pointing(hand, new Vector3(1, 0, -1))));
				Settle(view);
				Vector3 expected = from + (target - head.Translation);
				expected.z = 0;
				Assert.True((view.LookFrom - expected).Length() < 1e-3);
				Assert.True((view.LookAt - (expected + (at - from))).Length() < 1e-3);
			}
			finally
			{
				Restore(view);
			}
		}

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
			Action<double, bool> point = (x, trigger) => VrInternal.UpdateControllerData(session.RightController,
				new Matrix4(new Vector3(x, 0.05, 0.05) - OpenVrSession.RelativePointerPosition), true, trigger, false, false, new Vector2());
			Func<float> haptic = () => VrInternal.GetAndClearHapticFeedback(session.RightController);

			point(0.05, false); picker.Update(session);
			Assert.Same(part, picker.TrackedPart);
			Assert.Equal(1f, haptic());
			point(0.05, true); picker.Update(session);
			point(5, true); picker.Update(session);
			Assert.Same(part, picker.PickedPart);
			point(5, false); picker.Update(session);
			Assert.Null(picker.PickedPart);
			Assert.Null(picker.TrackedPart);
			Assert.Equal(0f, haptic());

			point(1.05, true); picker.Update(session);
			Assert.Null(picker.PickedPart);
			point(1.05, false); picker.Update(session);
			picker.PickMechanisms = true;
			point(1.05, true); picker.Update(session);
			Assert.Same(link, picker.PickedPart);

			picker.PickMechanisms = false;
			part.Detectable = false;
			point(0.05, false); picker.Update(session);
			Assert.Null(picker.TrackedPart);
		}
	}
}
