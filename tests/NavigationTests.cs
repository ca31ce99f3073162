/*
 * Drives a graphics view's input handling through mouse, held keys, overlay buttons, touch, a 3D
 * mouse sensor and a gamepad, and checks the camera moves and events that result. Mouse and key
 * events are delivered by invoking the view's handlers through reflection on the UI thread. Held
 * buttons and modifiers are written into the X11 driver's statics, because the display has no
 * input. The environment variables GFX_KEYS and GFX_PAD are set around the actions that read held
 * keys and the pad. Most tests run inside OnView, on a view whose eye is at (3, 0, 1) and looks at
 * the origin. The device tests close every other form first, so that their view is the first one
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations.Forms;
using Microsoft.Win32;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using TDx.TDxInput;
using Windows7.Multitouch.WinForms;
using Xunit;
using static System.Windows.Forms.MouseButtons;

namespace Graphics.Tests
{
	public class NavigationTests
	{
		/// <summary>
		/// Reaches the private and static members of the view and of the X11 driver.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		// Mono's X11 driver keeps what Control.MouseButtons/ModifierKeys read here (Xvfb has no input).
		static void Hold(MouseButtons mb, Keys mods)
		{
			Harness.X11.GetField("MouseState", Any).SetValue(null, mb);
			object kb = Harness.X11.GetField("Keyboard", Any).GetValue(null);
			var table = (byte[])kb.GetType().GetField("key_state_table", Any).GetValue(kb);
			// 0x10 and 0x11 are the virtual key codes of Shift and Control, and 0x80 marks a key
			// as down.
			table[0x10] = (byte)((mods & Keys.Shift) != 0 ? 0x80 : 0);
			table[0x11] = (byte)((mods & Keys.Control) != 0 ? 0x80 : 0);
		}

		/// <summary>
		/// Invokes the named one-argument method on the UI thread.
		/// </summary>
		static void Call(GraphicView v, string name, object args) =>
			Harness.Ui(() => typeof(GraphicView).GetMethod(name, Any).Invoke(v, new[] { args }));

		static MouseEventArgs At(MouseButtons b, int x, int y, int d = 0) => new MouseEventArgs(b, 1, x, y, d);

		/// <summary>
		/// The rubber-band rectangle last seen during a drag, kept because the view clears its own
		/// on release.
		/// </summary>
		static Rectangle band;

		// Warps the pointer to path[0], lets its events land, then in one UI turn (an X FocusOut
		// between would clear mods) presses, moves along path, releases.
		static Cursor Drag(GraphicView v, MouseButtons b, Keys mods, params Point[] path)
		{
			Harness.Ui(() => Cursor.Position = v.PointToScreen(path[0]));
			Harness.Pump();
			return Harness.Ui(() =>
			{
				Hold(b, mods);
				Cursor seen = null;
				try
				{
					Call(v, "OnMouseDown", At(b, path[0].X, path[0].Y));
					foreach (Point p in path)
					{
						Call(v, "OnMouseMove", At(b, p.X, p.Y));
						// The cursor and band are taken after each move, so the last move's values
						// are returned.
						seen = v.Cursor;
						band = Field<Rectangle>(v, "_rubberbandRect");
					}
				}
				finally
				{
					// Clears the held buttons and modifiers even if a handler throws, so later
					// tests do not start with them held.
					Hold(None, Keys.None);
				}
				Call(v, "OnMouseUp", At(b, path.Last().X, path.Last().Y));
				return seen;
			});
		}

		// Closes the view even on failure: later tests may need to open the first view.
		static void OnView(Action<GraphicView> body)
		{
			GraphicView v = Harness.NewView();
			try
			{
				Harness.Ui(() => v.FlyTo(Vector3.ZeroVector, new Vector3(3, 0, 1)));
				Harness.Pass(v);
				body(v);
			}
			finally { Harness.Close(v); }
		}

		/// <summary>
		/// Passing null removes the variable.
		/// </summary>
		static void Pad(string s) => Environment.SetEnvironmentVariable("GFX_PAD", s);

		// Waits for n ticks of a UI timer as fast as the view's 40 ms key timer: one still running
		// has ticked by then.
		static void Ticks(int n)
		{
			var done = new ManualResetEvent(false);
			Harness.Ui(() =>
			{
				var t = new System.Windows.Forms.Timer { Interval = 40 };
				t.Tick += (s, e) => { if (--n == 0) { t.Dispose(); done.Set(); } };
				t.Start();
			});
			done.WaitOne();
		}

		static void WithEnv(string name, string value, Action a)
		{
			// The variable is removed again even when the action throws.
			Environment.SetEnvironmentVariable(name, value);
			try { a(); }
			finally { Environment.SetEnvironmentVariable(name, null); }
		}

		static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
		static double Dist(GraphicView v) => (v.LookAt - v.LookFrom).Length();
		/// <summary>
		/// Single throws unless the view has exactly one state of type T.
		/// </summary>
		static Cursor StateCursor<T>(GraphicView v) => v.ViewStates.OfType<T>().Cast<GfxViewState>().Single().Cursor;

		[Fact]
		public void MouseDragsZoomRotateAndPanByButtonsAndModifiers() => OnView(v =>
		{
			Point c = new Point(200, 150);
			double d0 = Dist(v);
			Cursor seen = Drag(v, Middle, Keys.None, c, new Point(240, 150));
			Assert.Same(StateCursor<ZoomState>(v), seen);
			// A 40 pixel middle drag brings the eye below 70 percent of its distance and shows the
			// zoom state's cursor. The capture is released after the button comes up.
			Assert.True(Dist(v) < d0 * 0.7);
			Assert.False(Harness.Ui(() => v.Capture));

			Vector3 at = v.LookAt, dir = v.LookAt - v.LookFrom;
			Drag(v, Left, Keys.Control, c, new Point(260, 150));
			Assert.True((v.LookAt - at).Length() > 1e-3);
			// Control with the left button pans: the look-at point moves, while the view direction
			// is kept.
			Assert.True(((v.LookAt - v.LookFrom) - dir).Length() < 1e-6);

			// Middle+left outranks the middle button's zoom: it orbits about the look-at point.
			at = v.LookAt; d0 = Dist(v);
			seen = Drag(v, Middle | Left, Keys.None, c, new Point(260, 150));
			Assert.Same(StateCursor<RotateState>(v), seen);
			// The look-at point and the distance stay the same, while the view direction changes.
			Assert.True((v.LookAt - at).Length() < 1e-6 && Math.Abs(Dist(v) - d0) < 1e-6);
			Assert.True(((v.LookAt - v.LookFrom) - dir).Length() > 1e-3);
		});

		[Fact]
		public void HeldKeysNavigateOnTheTimerUntilReleased() => OnView(v =>
		{
			double d0 = Dist(v);
			WithEnv("GFX_KEYS", ((int)Keys.PageUp).ToString(), () =>
			{
				Call(v, "OnKeyDown", new KeyEventArgs(Keys.PageUp));
				// PageUp is held for the view's key timer while the loop waits for the distance to
				// fall below 90 percent.
				Harness.Until(() => Dist(v) < d0 * 0.9);
			});
			Call(v, "OnKeyUp", new KeyEventArgs(Keys.PageUp));
			double d1 = Dist(v);
			Assert.True(d1 < d0 * 0.9);
			Ticks(2);
			// After the key is released, two further timer ticks leave the distance unchanged.
			Assert.Equal(d1, Dist(v));
		});

		[Fact]
		public void ZoomRectangleKeepsTheViewsAspectAndZoomsOnRelease() => OnView(v =>
		{
			double d0 = Dist(v);
			Drag(v, Right, Keys.Shift, new Point(100, 100), new Point(200, 110));
			// The drag is 100 by 10 pixels, but the band is 100 by 75, the 4:3 shape of the 400 by
			// 300 view.
			Assert.Equal(new Rectangle(100, 100, 100, 75), band);
			Assert.Equal(Rectangle.Empty, Field<Rectangle>(v, "_rubberbandRect"));
			// The zoom runs after release, so the test waits for it rather than checking at once.
			Assert.True(Harness.Until(() => Dist(v) < d0 * 0.5));
		});

		[Fact]
		public void PickRectangleRaisesTheRectangleOrClicksUnder4Pixels() => OnView(v =>
		{
			var rects = new List<MouseRectangleEventArgs>();
			var downs = new List<Point>();
			Harness.Ui(() => { v.MouseRectangle += (s, e) => rects.Add(e); v.MouseDown += (s, e) => downs.Add(e.Location); });
			WithEnv("GFX_KEYS", ((int)Keys.A).ToString(), () => Drag(v, Left, Keys.Shift, new Point(50, 60), new Point(150, 20)));
			Drag(v, Left, Keys.Shift, new Point(50, 60), new Point(52, 63));
			Assert.Single(rects);
			// The event's rectangle is normalised to its top-left corner (50, 20) and carries the
			// A key held during the drag.
			Assert.Equal(new Rectangle(50, 20, 100, 40), rects[0].Rectangle);
			Assert.Equal(new[] { Keys.A }, rects[0].Keys);
			// Only the 2 by 3 pixel drag raised MouseDown, reported at (51, 61).
			Assert.Equal(new[] { new Point(51, 61) }, downs);
		});

		[Fact]
		public void LeavingWhileCapturedEndsStateAndWheelZooms12PercentTowardCursor() => OnView(v =>
		{
			bool captured = Harness.Ui(() =>
			{
				Cursor.Position = v.PointToScreen(new Point(200, 150));
				Hold(Middle, Keys.None);
				Call(v, "OnMouseDown", At(Middle, 200, 150));
				Hold(None, Keys.None);
				bool c = v.Capture;
				Call(v, "OnMouseLeave", EventArgs.Empty);
				return c;
			});
			// The middle press captured the mouse; leaving then ended the state and restored the
			// default cursor.
			Assert.True(captured);
			Assert.Null(Field<GfxViewState>(v, "_currentViewState"));
			Assert.Same(v.DefaultCursor, Harness.Ui(() => v.Cursor));

			double d0 = Dist(v);
			Vector3 at = v.LookAt;
			Call(v, "OnMouseWheel", At(None, 350, 150, 120));
			// One wheel notch of 120 takes the distance to 0.88 of its value.
			Assert.Equal(0.88, Dist(v) / d0, 6);
			// The cursor is right of centre: the look-at point moves to the view's right.
			Vector3 right = (v.LookAt - v.LookFrom).Cross(v.UpVec);
			Assert.True((v.LookAt - at).Dot(right) > 0);
		});

		[DllImport("GfxEngine")] static extern bool Test_SpriteElement(IntPtr sprite, int i, out GfxSpriteElement e);

		static void MoveTo(GraphicView v, int x, int y) => Drag(v, None, Keys.None, new Point(x, y));

		/// <summary>
		/// Reads the width of the sprite's element 1, or -1 if it cannot be read.
		/// </summary>
		static float Width(GfxButton b) => Test_SpriteElement(b.NativeSprite, 1, out var e) ? e.Size.u : -1;

		[Fact]
		public void OverlayButtonsFadeWithDistanceGrowWhenTrackedAndClick() => OnView(v =>
		{
			var b = (GfxButton)Harness.Ui(() => Harness.Service.CreateButton(10, 10, new Bitmap(32, 32)));
			var tracked = new List<IApiGfxButton>();
			var clicks = new List<IApiGfxButton>();
			Harness.Ui(() => { b.Enabled = true; v.AddSprite(b); v.GfxButtonTrack += tracked.Add; v.GfxButtonClick += clicks.Add; });
			MoveTo(v, 20, 20);
			Assert.Equal(new IApiGfxButton[] { b }, tracked);
			Assert.Same(Cursors.Default, Harness.Ui(() => v.Cursor));
			// A tracked button is drawn 1.2 times its untracked 32 * 1.25 width, that is 48
			// pixels.
			Assert.Equal(32 * 1.25f * 1.2f, Width(b), 3);
			Drag(v, Left, Keys.None, new Point(20, 20));
			Assert.Equal(new IApiGfxButton[] { b }, clicks);

			// 100 px right (weighed as 50): 0.75; far: the 0.2 floor; checked: opaque.
			MoveTo(v, 142, 26);
			Fade(b, 0.75f);
			// Leaving the button raises the track event again, with null.
			Assert.Equal(new IApiGfxButton[] { b, null }, tracked);
			Assert.Equal(32 * 1.25f, Width(b), 3);
			MoveTo(v, 390, 290);
			Fade(b, 0.2f);
			Harness.Ui(() => b.Checked = true);
			MoveTo(v, 390, 291);
			Fade(b, 1f);

			Harness.Ui(() => v.RemoveSprite(b));
			MoveTo(v, 20, 20);
			// A removed sprite no longer raises track events.
			Assert.Equal(2, tracked.Count);
			b.Dispose();
		});

		static void Fade(GfxButton b, float alpha)
		{
			// The fade runs over time, so Until waits for it; its result is not used, and the
			// assertion does the check.
			Harness.Until(() => Math.Abs(b.Alpha - alpha) < 1e-5);
			Assert.Equal(alpha, b.Alpha, 3);
		}

		[Fact]
		public void TouchFirstFingerClicksOneRotatesTwoPanPinchZooms() => OnView(v =>
		{
			TouchHandler h = Harness.Ui(() => Factory.GetHandler(v));
			var downs = new List<Point>();
			Harness.Ui(() => v.MouseDown += (s, e) => downs.Add(e.Location));
			Vector3 at = v.LookAt, dir = v.LookAt - v.LookFrom;
			Harness.Ui(() => { h.RaiseTouchDown(1, new Point(200, 150)); h.RaiseTouchMove(1, new Point(230, 150)); });
			Assert.Equal(new[] { new Point(200, 150) }, downs);
			// The first finger raises one MouseDown, and moving it orbits about the look-at point.
			Assert.True((v.LookAt - at).Length() < 1e-6 && (v.LookAt - v.LookFrom - dir).Length() > 1e-3);

			at = v.LookAt; dir = v.LookAt - v.LookFrom;
			Harness.Ui(() =>
			{
				h.RaiseTouchDown(2, new Point(260, 150));
				h.RaiseTouchMove(1, new Point(230, 190));
				h.RaiseTouchMove(2, new Point(260, 190));
			});
			Assert.Single(downs);
			// A second finger raises no MouseDown; moving both fingers the same way pans and keeps
			// the view direction.
			Assert.True((v.LookAt - at).Length() > 1e-3 && (v.LookAt - v.LookFrom).Angle(dir) < 1e-6);

			double d0 = Dist(v);
			Harness.Ui(() => { h.RaiseTouchMove(1, new Point(190, 190)); h.RaiseTouchMove(2, new Point(300, 190)); });
			double d1 = Dist(v);
			// Spreading the fingers from 30 to 110 pixels apart brings the eye below 80 percent of
			// its distance.
			Assert.True(d1 < d0 * 0.8);

			at = v.LookAt;
			Harness.Ui(() =>
			{
				v.TouchNavigation = false;
				h.RaiseTouchMove(1, new Point(150, 100));
				h.RaiseTouchMove(2, new Point(310, 200));
				h.RaiseTouchUp(1, new Point(150, 100));
				h.RaiseTouchUp(2, new Point(310, 200));
			});
			// With touch navigation off, finger moves leave the camera untouched.
			Assert.Equal(d1, Dist(v));
			Assert.Equal(at, v.LookAt);
		});

		[Fact]
		public void ThreeDMouseLivesWithViewsWhenDriverKeyExistsAndMovesActiveView()
		{
			FieldInfo sensor = typeof(GraphicView).GetField("_3DxSensor", Any);
			Harness.CloseAll();
			// The driver key must exist before the first view opens for the shared sensor to be
			// created.
			Registry.LocalMachine.CreateSubKey(@"Software\3DConnexion\3DxWare").Dispose();
			try
			{
				OnView(v =>
				{
					// Deleting the key after the view opened leaves its sensor in place.
					Registry.LocalMachine.DeleteSubKeyTree(@"Software\3DConnexion");
					var s = (Sensor)sensor.GetValue(null);
					double d0 = Dist(v);
					Harness.Ui(() => s.Input(0, 0, -100, 0, 0, 0, 0, 100));
					// This input shortens the distance by a third.
					Assert.Equal(1 - 0.333, Dist(v) / d0, 3);

					Vector3 at = v.LookAt, dir = v.LookAt - v.LookFrom;
					Harness.Ui(() => s.Input(100, 0, 0, 0, 0, 0, 0, 100));
					// This input moves the look-at point and keeps the view direction, while the
					// next one turns the view about the look-at point.
					Assert.True((v.LookAt - at).Length() > 1e-3 && (v.LookAt - v.LookFrom - dir).Length() < 1e-6);

					at = v.LookAt;
					Harness.Ui(() => s.Input(0, 0, 0, 0, 1, 0, 10, 100));
					Assert.True((v.LookAt - at).Length() < 1e-6 && (v.LookAt - v.LookFrom - dir).Length() > 1e-3);
				});
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\3DConnexion", false);
			}
			// Closing the last view drops the sensor, and a new view opened without the key
			// creates none.
			Assert.Null(sensor.GetValue(null));
			OnView(v => Assert.Null(sensor.GetValue(null)));
		}

		[Fact]
		public void GamepadAtFirstViewMovesCameraOutsideDeadZonesPitchStopsNearVertical()
		{
			Harness.CloseAll();
			try
			{
				// Connected after the first view: never seen.
				OnView(v =>
				{
					Vector3 from = v.LookFrom;
					Pad("0,0,0,0,20000,0,0");
					Harness.Pass(v);
					Assert.Equal(from, v.LookFrom);
				});
				OnView(v =>
				{
					Vector3 from = v.LookFrom;
					// The pad state set in the first view now moves the eye along -x only.
					Assert.True(Harness.Until(() => (v.LookFrom - from).x < -0.05));
					Assert.True((v.LookFrom - from).Cross(Vector3.XVector).Length() < 1e-6);

					// Each pass of the active view reads the pad.
					Pad("0,30,30,7800,-7800,8600,-8600");
					Harness.Pass(v);
					from = v.LookFrom;
					Vector3 at = v.LookAt;
					Harness.Pass(v);
					// Two passes with this pad state leave the camera unchanged.
					Assert.True(from == v.LookFrom && at == v.LookAt);

					Pad("0,0,0,0,0,0,32767");
					Func<double> toDown = () => (v.LookAt - v.LookFrom).Angle(-Vector3.ZVector);
					Harness.Until(() => toDown() < Math.PI / 10 + 1e-6);
					Harness.Pass(v);
					// Pitching down stops once the view comes within PI / 10 of straight down,
					// within 0.3 of that limit.
					Assert.InRange(toDown(), Math.PI / 10 - 0.3, Math.PI / 10 + 1e-6);
				});
			}
			finally
			{
				// Clears the pad even when an assertion fails, so later views read no pad input.
				Pad(null);
			}
		}
	}
}
