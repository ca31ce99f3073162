/*
 * Turns mouse, keyboard, wheel, touch and API calls into camera changes. Each camera move (zoom,
 * pan, rotate, examine, view-all) computes a target LookAt, LookFrom and up vector and hands it to
 * FlyTo, which clamps the eye distance and either sets the camera at once or stores FlyParams for
 * the render thread to animate. Pointer and key events first pass through ChangeViewState, which
 * picks the highest-priority matching GfxViewState and routes later mouse moves and timer ticks to
 * it; when the state does not change, ordinary mouse handling and the on-screen buttons take over.
 * Camera fields are changed under _instanceLock and flagged for upload with _needUpdateCamera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Stations.Forms;
using Windows7.Multitouch;
using Windows7.Multitouch.Manipulation;
using Windows7.Multitouch.WinForms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
	public partial class GraphicView : GraphicViewBase
	{
		private TouchHandler _touchHandler;
		private ManipulationProcessor _touchProcessor;
		/// <summary>
		/// Ids of the touch contacts currently down; the count chooses between rotate and pan.
		/// </summary>
		private List<int> _touchContacts = new List<int>();

		private void InitNavigation()
		{
			NavigationSensitivity = 1;
			// The built-in view states; ChangeViewState chooses among them by key bindings and
			// priority.
			_viewStates.Add(new ZoomState());
			_viewStates.Add(new RotateState());
			_viewStates.Add(new TranslateState());
			_viewStates.Add(new ZoomRectState());
			_viewStates.Add(new PickRectState());
			TouchNavigation = true;
			InitTouch();

			// 40 ms ticks drive a view state entered by keys alone, with no mouse button down.
			_viewStateTimer.Interval = 40;
			_viewStateTimer.Tick += _viewStateTimer_Tick;
		}

		/// <summary>
		/// Scene bounds, with the floor added when it is shown and requested. An empty or zero-size
		/// result falls back to a cube from -2 to 2 on each axis, so the distance limits stay
		/// finite.
		/// </summary>
		private BoundingBox GetRootBox(bool includeFloor)
		{
			BoundingBox rootBox = _scene.GetBoundingBox();
			if (ShowFloor && includeFloor)
			{
				rootBox += _settings.FloorSize.ToApi();
			}
			if (rootBox.IsValid() && rootBox.Diameter() > 0)
			{
				return rootBox;
			}
			return new BoundingBox(new Vector3(-2, -2, -2), new Vector3(2, 2, 2));
		}

		/// <summary>
		/// Same pattern as UpdateSetting, applied to _camera.
		/// </summary>
		private void UpdateCamera(Action a)
		{
			lock (_instanceLock)
			{
				a();
				_needUpdateCamera = true;
			}
			if (_viewRenderer != IntPtr.Zero)
			{
				_renderEvent.Set();
			}
		}

		public double NavigationSensitivity { get; set; }

		public IList<GfxViewState> ViewStates
		{
			get { return _viewStates; }
		}

		public Vector3 LookAt
		{
			get { return _camera.vLookAt.ToPoint(); }
			set { UpdateCamera(() => _camera.vLookAt = GfxVector3.FromPoint(value)); }
		}

		public Vector3 LookFrom
		{
			get { return _camera.vLookFrom.ToPoint(); }
			set { UpdateCamera(() => _camera.vLookFrom = GfxVector3.FromPoint(value)); }
		}

		public Vector3 UpVec
		{
			get { return _camera.vUp.ToDirection(); }
			set { UpdateCamera(() => _camera.vUp = GfxVector3.FromDirection(value)); }
		}

		public double FieldOfView
		{
			get { return _camera.fFOV; }
			set { UpdateCamera(() => _camera.fFOV = (float)value); }
		}

		public void CopyCamera(IApiGfxView from)
		{
			// Copies the whole GfxCamera struct, projection and FOV included; the cast throws when
			// the source is not a GraphicView.
			UpdateCamera(() => this._camera = ((GraphicView)from)._camera);
		}

		public void SetViewCenter(Vector3 center, double time)
		{
			// Eye and target move by the same offset, so the view direction and distance are kept.
			Vector3 offset = center - LookAt;
			Examining = false;
			FlyTo(center, LookFrom + offset, time);
		}

		public bool Examining { get; set; }

		private void InternalSetCamera(Vector3 lookAt, Vector3 lookFrom, Vector3 up)
		{
			_camera.vLookAt = GfxVector3.FromPoint(lookAt);
			_camera.vLookFrom = GfxVector3.FromPoint(lookFrom);
			_camera.vUp = GfxVector3.FromDirection(up);
		}

		public void FlyTo(Vector3 lookAt, Vector3 lookFrom, double time = 0, Vector3? upVec = null)
		{
			if (upVec == null)
			{
				upVec = UpVec;
			}

			Vector3 dir = lookAt - lookFrom;
			double dist = dir.Length();
			// A NaN distance abandons the move.
			if (double.IsNaN(dist))
			{
				return;
			}
			dir.Normalize();
			const double minLookDist = .005;
			// The eye distance is kept between 0.005 and a maximum of five times the
			// scene-plus-floor diameter over tan of half the smaller FOV, capped at 1e4. E.g.
			// diameter 4 and a smaller FOV of 30° give 20/0.268 ≈ 74.6.
			double maxLookDist = Math.Min(1e4, 5 * GetRootBox(true).Diameter() / Math.Tan(Math.PI / 360 * MathUtils.MinFovFromMaxFov(_camera.fFOV, Width, Height)));
			if (dist < minLookDist)
			{
				// Clamping keeps lookAt and moves lookFrom along the same direction.
				lookFrom = lookAt - dir * minLookDist;
			}
			if (dist > maxLookDist)
			{
				lookFrom = lookAt - dir * maxLookDist;
			}

			lock (_instanceLock)
			{
				// Zero or negative time applies the camera at once, cancels any running flight,
				// and then applies the API camera's lock limits.
				if (time <= 0)
				{
					_flyParams = null;

					InternalSetCamera(lookAt, lookFrom, upVec.Value);
					InternalApplyApiCamera(false);
					_needUpdateCamera = true;
				}
				else
				{
					// Otherwise the render thread interpolates from the current camera to this
					// target, starting at the stored time.
					_flyParams = new FlyParams() {
						from = new FlyParams.Camera(LookAt, LookFrom, UpVec),
						to = new FlyParams.Camera(lookAt, lookFrom, upVec.Value),
						start = DateTime.Now,
						duration = time
					};
				}

				if (_viewRenderer != IntPtr.Zero)
				{
					_renderEvent.Set();
				}
			}
		}

		/// <summary>
		/// With apply true, copies the API camera into _camera. With false, pulls _camera back
		/// within the API camera's lock limits relative to the API camera's stored view; a negative
		/// lock value means no limit.
		/// </summary>
		private void InternalApplyApiCamera(bool apply)
		{
			// Notify Api of camera view changes
			if (_apiCamera == null)
				return;

			// Sync with API camera
			if (apply)
			{
				_camera.projection = _apiCamera.Projection;
				_camera.vLookAt = GfxVector3.FromPoint(_apiCamera.LookAt);
				_camera.vLookFrom = GfxVector3.FromPoint(_apiCamera.LookFrom);
				_camera.vUp = GfxVector3.FromDirection(_apiCamera.UpDirection);
				_camera.fFOV = (float)_apiCamera.FieldOfView;
			}
			else
			{
				// Sync to API (apply constraints)

				if (_apiCamera.LockZoom >= 0)
				{
					// Constrain zoom
					var lookDir1 = _apiCamera.LookAt - _apiCamera.LookFrom;
					var lookDir2 = LookAt - LookFrom;
					// Zoom limit: e.g. API distance 10, new distance 14 and LockZoom 2 put the eye
					// 12 from LookAt along the new direction.
					double zoomDiff = lookDir2.Length() - lookDir1.Length();
					if (Math.Abs(zoomDiff) > _apiCamera.LockZoom)
					{
						lookDir2.Normalize();
						lookDir2 *= lookDir1.Length() + (zoomDiff > 0 ? _apiCamera.LockZoom : -_apiCamera.LockZoom);
						_camera.vLookFrom = GfxVector3.FromPoint(LookAt - lookDir2);
					}
				}

				if (_apiCamera.LockRotate >= 0)
				{
					// Constrain rotation
					var lookDir1 = _apiCamera.LookAt - _apiCamera.LookFrom;
					var lookDir2 = LookAt - LookFrom;
					// If the view turned by more than LockRotate, the API direction is rescaled to
					// the new length and rotated by exactly LockRotate about the axis between the
					// two directions. Parallel directions give a zero axis and are left as they
					// are.
					double angle = lookDir1.Angle(lookDir2);
					if (angle > _apiCamera.LockRotate)
					{
						var rotAxis = lookDir1.Cross(lookDir2);
						if (rotAxis.SquareLength() > 0)
						{
							rotAxis.Normalize();
							var rt = new Matrix4(rotAxis, _apiCamera.LockRotate);
							lookDir1.Normalize();
							lookDir1 *= lookDir2.Length();
							lookDir2 = rt.MultiplyVector(lookDir1);
							_camera.vLookFrom = GfxVector3.FromPoint(LookAt - lookDir2);
						}
					}
				}

				if (_apiCamera.LockTranslate >= 0)
				{
					// Constrain pan
					var lookPoint1 = _apiCamera.LookAt;
					var lookPoint2 = LookAt;
					// LookAt is kept within LockTranslate of the API target.
					Vector3 diff = lookPoint2 - lookPoint1;
					if (diff.Length() > _apiCamera.LockTranslate)
					{
						diff.Normalize();
						// The look vector is taken before LookAt moves, so the eye keeps its
						// offset from the target.
						var lookDir = LookAt - LookFrom;
						_camera.vLookAt = GfxVector3.FromPoint(_apiCamera.LookAt + diff * _apiCamera.LockTranslate);
						_camera.vLookFrom = GfxVector3.FromPoint(LookAt - lookDir);
					}
				}
			}
		}

		public void ViewAll(double time)
		{
			// Keeps the current viewing direction.
			ViewAll(LookAt - LookFrom, time);
		}

		public void ViewAll(Vector3 direction, double time)
		{
			// The floor is left out of the fit. ExamineBox sets Examining, which is cleared right
			// after, so ViewAll is not something Unexamine returns from.
			ExamineBox(GetRootBox(false), direction, time);
            Examining = false;
		}

		public void ExamineBox(BoundingBox box, Vector3 direction, double time)
		{
			// Half the diameter is used as the radius of a sphere around the box center.
			double radius = .5 * box.Diameter();
			Vector3 lookAt = box.Center();

			ExaminePoint(lookAt, radius, direction, time);
		}

		public void ExaminePoint(Vector3 point, double radius, Vector3 direction, double time)
		{
			// Only the first examine saves the camera, so Unexamine after nested examines returns
			// to the view before the first one.
			if (!Examining)
			{
				_preExamineCamera = this._camera;
				Examining = true;
			}
			// A zero radius becomes 0.1, so a single point still gets a positive distance.
			if (radius == 0)
			{
				radius = .1;
			}

			// The distance at which the radius spans half the smaller FOV: radius 1 and FOV 30°
			// give 1/tan 15° ≈ 3.73.
			double lookDist = radius / Math.Tan(Math.PI / 360 * MathUtils.MinFovFromMaxFov(_camera.fFOV, Width, Height));
			if (direction == Vector3.ZeroVector)
			{
				// A zero direction means looking from the current eye toward the point.
				direction = point - LookFrom;
			}
			Vector3 newUpVec = Vector3.ZVector;

			// Up is world Z, except within 0.0001 rad of looking straight down or up, where Z
			// would be parallel to the view. Then +Y is used when looking down and -Y when looking
			// up.
			if (direction.Angle(Vector3.ZVector) < .0001 || (-direction).Angle(Vector3.ZVector) < .0001)
			{
                if (direction.z <= 0)
                {
                    newUpVec = Vector3.YVector;
                }
                else
                {
                    newUpVec = -Vector3.YVector;
                }
			}

			direction.Normalize();
			FlyTo(point, point - direction * lookDist, time, newUpVec);
		}

		public void Unexamine(double time)
		{
			// Without a saved examine there is nothing to return to.
			if (!Examining)
			{
				return;
			}
			Examining = false;
			FlyTo(_preExamineCamera.vLookAt.ToPoint(), _preExamineCamera.vLookFrom.ToPoint(), time, _preExamineCamera.vUp.ToDirection());
		}

		public void Zoom(double dX, double time)
		{
			Zoom(LookAt, dX, time);
		}

		public void Zoom(Point centerPoint, double dX, double time)
		{
			// Zooms toward the scene or floor point under the cursor; on a miss, toward the point
			// at the current look distance along the ray. The zoom is applied at once with time 0.
			var pickRay = PickRayFromScreenPos(centerPoint.X, centerPoint.Y, 0);
			var res = SimplePick(pickRay, PickResultType.FloorMask | PickResultType.BodyMask, true, false);
			Vector3 centerWorld;
			if (res.HasValue && res.Value.Point.HasValue)
			{
				centerWorld = res.Value.Point.Value;
			}
			else
			{
				double dist = (LookAt - LookFrom).Length();
				centerWorld = pickRay.Ray.origin + pickRay.Ray.direction * dist;
			}
			Zoom(centerWorld, dX, 0);
		}

		public void Zoom(Vector3 towards, double dX, double time)
		{
			// zoomCoeff is the fraction of the eye-to-target vector moved: sensitivity 1 and dX 12
			// give 0.12, moving 12% closer; negative dX moves away.
			double diag = GetRootBox(true).Diameter() * .5;
			double maxLookDist = Math.Min(1e4, 10 * diag / Math.Tan(Math.PI / 360 * MathUtils.MinFovFromMaxFov(_camera.fFOV, Width, Height)));
			Vector3 lookDir = towards - LookFrom;
			double lenPreZoom = lookDir.Length();
			double zoomCoeff = NavigationSensitivity * .01 * dX;
			// The remaining distance is clamped between 0.0001 and maxLookDist, which is ten times
			// the half-diameter over tan of half the smaller FOV, capped at 1e4.
			if ((1.0 - zoomCoeff) * lenPreZoom < .0001)
			{
				zoomCoeff = (lenPreZoom - .0001) / lenPreZoom;
			}
			if ((1.0 - zoomCoeff) * lenPreZoom > maxLookDist)
			{
				zoomCoeff = (lenPreZoom - maxLookDist) / lenPreZoom;
			}
			var newLookFrom = LookFrom + lookDir * zoomCoeff;
			// LookAt moves toward the same target by the same fraction, so the scaling is centered
			// on the target and it keeps its place on screen.
			lookDir = towards - LookAt;
			var newLookAt = LookAt + lookDir * zoomCoeff;
			Examining = false;
			FlyTo(newLookAt, newLookFrom, time);
		}

		public void ZoomRect(int left, int top, int right, int bottom, double time)
		{
			// Rectangles narrower or shorter than 4 pixels are ignored.
			if (right - left < 4 || bottom - top < 4)
			{
				return;
			}
			double minDist = double.MaxValue;

			// Samples a grid with a step of a quarter of each side, looking for the nearest hit;
			// the integer step is at least 1 because each side is at least 4.
			for (int x = left; x <= right; x += (right - left) / 4)
			{
				for (int y = top; y <= bottom; y += (bottom - top) / 4)
				{
					PickRay sampleRay = PickRayFromScreenPos(x, y, 1);
					PickResult? res = SimplePick(sampleRay, PickResultType.FloorMask | PickResultType.BodyMask, true, false);
					if (res.HasValue)
					{
						if (res.Value.Point.HasValue)
						{
							double dist = (res.Value.Point.Value - LookFrom).Length();
							if (dist < minDist)
							{
								minDist = dist;
							}
						}
					}
				}
			}
			// Without a hit, the current look distance is used.
			if (minDist == double.MaxValue)
			{
				minDist = (LookAt - LookFrom).Length();
			}

			double fov = MathUtils.VertFovFromMaxFov(_camera.fFOV, Width, Height) * Math.PI / 360;
			double centerY = Height / 2;

			// Angles of the rectangle's top and bottom edges from the view axis. E.g. half-FOV
			// 15°, Height 600, top 150: (300-150)/300·tan 15° = 0.134, about 7.6°.
			double angTop = Math.Atan((centerY - top) / centerY * Math.Tan(fov));
			double angBottom = Math.Atan((centerY - bottom) / centerY * Math.Tan(fov));
			double angDiff = (angTop - angBottom) * 180 / Math.PI;

			// h is the height HeightFromPersp gives for the rectangle's angle at minDist, and
			// lookDist the distance at which that height fills the view.
			double h = MathUtils.HeightFromPersp(minDist, angDiff);

			double lookDist = h / Math.Tan(fov);

			// Approximation of new look position
			var ray = RayFromScreenPos((left + right) * .5, (top + bottom) * .5);
			// The target lies at minDist along the ray through the rectangle's center, and the eye
			// lookDist behind it on the same ray.
			Vector3 lookAt = ray.origin + ray.direction * minDist;
			Vector3 lookFrom = lookAt - ray.direction * lookDist;
			Examining = false;
			FlyTo(lookAt, lookFrom, time);
		}

		public void Rotate(double dX, double dY, double time)
		{
			Vector3 lookDir = LookAt - LookFrom;
			Vector3 newLookFrom = LookFrom;
			// When UpVec is not world Z, vertical drags that would tilt further toward the pole
			// the view already faces are dropped.
			if (UpVec != Vector3.ZVector)
			{
				// HACK
				if (lookDir.z < 0 && dY > 0)
				{
					dY = 0;
				}

				if (lookDir.z > 0 && dY < 0)
				{
					dY = 0;
				}
			}

			if (dY != 0)
			{
				// Half a degree per unit of dY at sensitivity 1, capped at ±30°.
				double angle = dY * NavigationSensitivity * .5;
				if (angle > 30.0)
				{
					angle = 30.0;
				}
				else if (angle < -30.0)
				{
					angle = -30.0;
				}

				Vector3 viewRight = lookDir.Cross(UpVec);
				viewRight.Normalize();

				double intAngle = angle * Math.PI / 180.0;
				var rotMatrix = new Matrix4(viewRight, -intAngle);

				Vector3 newLookDir = rotMatrix.MultiplyVector(lookDir);
				// maxAngle is the room left before the look vector reaches the pole in the drag
				// direction. An overshooting step turns only half of that room instead, and not at
				// all below 0.001 rad.
				double maxAngle = lookDir.Angle(UpVec);
				if (dY > 0)
				{
					maxAngle = Math.PI - maxAngle;
				}

				if (newLookDir.Angle(lookDir) >= maxAngle)
				{
					intAngle = maxAngle / 2;
					if (intAngle < .001)
					{
						intAngle = 0;
					}
					rotMatrix = new Matrix4(viewRight, dY < 0 ? intAngle : -intAngle);
					newLookDir = rotMatrix.MultiplyVector(lookDir);

				}
				newLookFrom = LookAt - newLookDir;
			}

			Vector3 newUpVec = UpVec;
			// With a non-Z up, a vertical drag resets up to Z and horizontal drag is ignored in
			// this call. With Z up, a horizontal drag orbits about Z by -dX/2 degrees.
			if (UpVec != Vector3.ZVector)
			{
				if (dY != 0)
				{
					newUpVec = Vector3.ZVector;
				}
			}
			else
			{
				if (dX != 0)
				{
					double angle = -dX * NavigationSensitivity * .5;
					var rotMatrix = new Matrix4(UpVec, angle * Math.PI / 180.0);
					// The yaw acts on the already pitched eye, so a diagonal drag combines both.
					var newLookDir = rotMatrix.MultiplyVector(LookAt - newLookFrom);
					newLookFrom = LookAt - newLookDir;
				}
			}

			Examining = false;
			FlyTo(LookAt, newLookFrom, time, newUpVec);
		}

		public void Pan(double dX, double dY, double time)
		{
			Vector3 lookDir = LookAt - LookFrom;
			double len = lookDir.Length();
			// v1 is the screen right axis and v2 the screen up axis.
			Vector3 v1 = lookDir.Cross(UpVec);
			v1.Normalize();
			Vector3 v2 = v1.Cross(lookDir);
			v2.Normalize();

			// Movement scales with the look distance, so a drag covers a similar screen distance
			// at any zoom; distance 10 and dX 100 move 1 unit.
			double modDX = -dX * len * NavigationSensitivity * .001;
			double modDY = dY * len * NavigationSensitivity * .001;

			Vector3 pan = v1 * modDX + v2 * modDY;
			Examining = false;
			FlyTo(LookAt + pan, LookFrom + pan, time);
		}

		#region Stated input

		/// <summary>
		/// Reads the live mouse buttons, modifiers and the pressed A–Z and PageUp–Down keys, then
		/// picks the highest-priority view state with a matching binding, or none. Returns true
		/// only when the state changed, so the caller skips its normal handling.
		/// </summary>
		bool ChangeViewState()
		{
			var mb = MouseButtons;
			var mk = ModifierKeys;
			_currentKeys.Clear();
			for (int i = (int)Keys.A; i <= (int)Keys.Z; i++)
			{
				// GetAsyncKeyState is negative while the key is down.
				if (Win32.GetAsyncKeyState(i) < 0)
				{
					_currentKeys.Add((Keys)i);
				}
			}
			for (int i = (int)Keys.PageUp; i <= (int)Keys.Down; i++)
			{
				if (Win32.GetAsyncKeyState(i) < 0)
				{
					_currentKeys.Add((Keys)i);
				}
			}
			var newViewState = ViewStates
				.Where(vs => vs.KeyStates.Any(ks => ks.Match(mb, mk, _currentKeys)))
				.OrderByDescending(vs => vs.Priority)
				.FirstOrDefault();

			// Windowless views never switch state.
			if (newViewState == _currentViewState || Windowless)
				return false;

			var cp = PointToClient(Control.MousePosition);
			// The old state stops: its timer is halted if it was key-driven, ExitState runs, and
			// mouse capture is released.
			if (_currentViewState != null)
			{
				if (_viewStateStopWatch.IsRunning)
				{
					_viewStateTimer.Stop();
					_viewStateStopWatch.Stop();
				}
				_currentViewState.ExitState(this, cp);
				if (_currentViewState.CaptureMouse)
				{
					Capture = false;
					_hasMouseCapture = false;
				}
			}

			_currentViewState = newViewState;

			if (_currentViewState != null)
			{
				_currentViewState.EnterState(this, cp, _currentKeys);

				// Entered with no mouse button, the state is key-driven and the 40 ms timer
				// supplies its updates; otherwise mouse moves do, with capture if the state asks
				// for it.
				if (mb == MouseButtons.None)
				{
					_viewStateTimer.Start();
					_viewStateStopWatch.Restart();
					_lastViewStateUpdate = 0;
				}
				else if (_currentViewState.CaptureMouse)
				{
					Capture = true;
					_hasMouseCapture = true;
				}
			}
			UpdateCursor();
			return true;
		}

		private void _viewStateTimer_Tick(object sender, EventArgs e)
		{
			if (_currentViewState != null)
			{
				// dt is seconds since the previous tick; the first tick is measured from the
				// Restart in ChangeViewState.
				double cur = _viewStateStopWatch.Elapsed.TotalSeconds;
				double dt = cur - _lastViewStateUpdate;
				_lastViewStateUpdate = cur;
				_currentViewState.UpdateState(this, _currentKeys, dt, cur);
			}
			UpdateCursor();
		}

		#endregion

		#region Overriden input methods

		/// <summary>
		/// Set after touch-down synthesizes a mouse down, so that the next real mouse down is
		/// ignored once.
		/// </summary>
		private bool _skipNextMouseDown; // HACK

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (_skipNextMouseDown)
			{
				_skipNextMouseDown = false;
				return;
			}

			if (ChangeViewState())
			{
				return;
			}

			// A left press on an enabled tracked on-screen button arms it; the click fires on
			// mouse up.
			if (_trackButton != null && _trackButton.Enabled && e.Button == MouseButtons.Left)
			{
				_trackButtonDown = _trackButton;
				_trackButton.Tracked = false;
				_needRedraw = true;
				_renderEvent.Set();
			}
			else
			{
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (_currentViewState != null)
			{
				_currentViewState.UpdateState(this, e.Location);
			}
			else
			{
				base.OnMouseMove(e);
				FadeButtons(e.Location);
			}
			UpdateCursor();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (ChangeViewState())
			{
				return;
			}

			// An armed button fires GfxButtonClick on release and is then disarmed.
			if (_trackButtonDown != null)
			{
				_trackButtonDown.Tracked = true;

				var evt = GfxButtonClick;
				if (evt != null)
				{
					evt(_trackButtonDown);
				}

				_trackButtonDown = null;
				_needRedraw = true;
				_renderEvent.Set();
			}
			else
			{
				base.OnMouseUp(e);
			}
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Arrow keys are claimed so they reach OnKeyDown instead of moving focus.
			switch (keyData)
			{
				case Keys.Left:
				case Keys.Up:
				case Keys.Down:
				case Keys.Right:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (ChangeViewState())
			{
				return;
			}
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (ChangeViewState())
			{
				return;
			}
			base.OnKeyUp(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// If the pointer leaves while a capturing state is active, the state is exited so it
			// does not stay stuck.
			if (_hasMouseCapture && _currentViewState != null)
			{
				_currentViewState.ExitState(this, PointToClient(MousePosition));
				this.Cursor = DefaultCursor;
				_currentViewState = null;
				_hasMouseCapture = false;
			}
			base.OnMouseLeave(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// A wheel notch (Delta 120) becomes dX 12, a 12% zoom at sensitivity 1.
			Zoom(e.Location, e.Delta * 0.1, 0);
			base.OnMouseWheel(e);
		}

		#endregion

		#region Touch input

		private void InitTouch()
		{
			// Any failure is swallowed; the touch handler and processor may then stay null.
			try
			{
				_touchHandler = Factory.CreateHandler<TouchHandler>(this);
				_touchProcessor = new ManipulationProcessor(ProcessorManipulations.TranslateX | ProcessorManipulations.TranslateY | ProcessorManipulations.Scale);
				_touchHandler.TouchDown += _touchHandler_TouchDown;
				_touchHandler.TouchUp += _touchHandler_TouchUp;
				_touchHandler.TouchMove += _touchHandler_TouchMove;
				_touchProcessor.ManipulationDelta += _touchProcessor_ManipulationDelta;
			}
			catch
			{
			}
		}

		[ExcludeFromCodeCoverage]
		private void _touchHandler_TouchDown(object sender, TouchEventArgs e)
		{
			// Only the first contact synthesizes a left mouse down, at screen-scaled coordinates,
			// and updates the buttons first so a touched button can be armed.
			if (_touchContacts.Count == 0)
			{
				int x = (int)(e.Location.X * GfxService.ScreenScale);
				int y = (int)(e.Location.Y * GfxService.ScreenScale);
				UpdateButtons(false, e.Location);
				OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
				_skipNextMouseDown = true;
			}
			_touchContacts.Add(e.Id);
			// Each contact is also fed to the manipulation processor, which produces the pinch and
			// drag deltas.
			_touchProcessor.ProcessDown((uint)e.Id, e.Location);
		}

		[ExcludeFromCodeCoverage]
		private void _touchHandler_TouchUp(object sender, TouchEventArgs e)
		{
			_touchContacts.Remove(e.Id);
			_touchProcessor.ProcessUp((uint)e.Id, e.Location);
		}

		[ExcludeFromCodeCoverage]
		private void _touchHandler_TouchMove(object sender, TouchEventArgs e)
		{
			_touchProcessor.ProcessMove((uint)e.Id, e.Location);
		}

		[ExcludeFromCodeCoverage]
		private void _touchProcessor_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			if (!TouchNavigation)
			{
				return;
			}

			// A pinch zooms around the gesture center; a drag rotates with one finger and pans
			// with more.
			if (e.ExpansionDelta != 0)
			{
				Zoom(new Point((int)e.Location.X, (int)e.Location.Y), e.ExpansionDelta, 0);
			}

			if (!e.TranslationDelta.IsEmpty)
			{
				if (_touchContacts.Count == 1)
				{
					Rotate(e.TranslationDelta.Width, e.TranslationDelta.Height, 0);
				}
				else
				{
					Pan(e.TranslationDelta.Width, e.TranslationDelta.Height, 0);
				}
			}
		}

		#endregion
	}
}
