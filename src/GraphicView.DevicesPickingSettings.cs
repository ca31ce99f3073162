/*
 * Feeds 3D mouse and gamepad input into camera moves, turns screen positions into world rays for
 * picking scene geometry, the floor and the UCS grid, finds visible objects by rendering
 * color-keyed bitmaps, and exposes view settings as properties. The 3Dx sensor handler acts on the
 * static _activeView, and XInputUpdate is called from the render thread with the frame time and
 * writes the camera directly. RayFromScreenPos reads the camera matrices under the instance lock,
 * and PickRayFromScreenPos widens that ray into a cone or cylinder for the native picker. Setting
 * setters go through UpdateSetting, which changes _settings under the lock, flags it dirty and
 * wakes the render thread that uploads it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Stations;
using Microsoft.Win32;
using TDx.TDxInput;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using Plane = ABB.Robotics.Math.Plane;

namespace RobotStudio.Services.Graphics
{
	public partial class GraphicView : GraphicViewBase
	{
		/// <summary>
		/// Shared by all views: the 3Dx device and its sensor exist only between Connect3Dx and
		/// Shutdown3Dx.
		/// </summary>
		private static Device _3DxDevice;
		private static Sensor _3DxSensor;
		/// <summary>
		/// Set by InitXInput; the render thread polls pad 0 only while this is true.
		/// </summary>
		private static bool _xControllerConnected;
		/// <summary>
		/// Holds the previous poll, so XInputUpdate can compare the current buttons against the
		/// last frame's.
		/// </summary>
		private static XInputState _xInputState = new XInputState();

		[ExcludeFromCodeCoverage]
		private static void Init3Dx()
		{
			// Connects only when the 3DxWare registry key exists; the key is opened just to test
			// that it is present, then disposed. Any exception from the registry or the device is
			// swallowed, so view creation goes on without the device.
			try
			{
				var k = Registry.LocalMachine.OpenSubKey(@"Software\3DConnexion\3DxWare", false);
				if (k == null)
				{
					return;
				}
				k.Dispose();

				Connect3Dx();
			}
			catch
			{
			}
		}

		[ExcludeFromCodeCoverage]
		private static void Connect3Dx()
		{
			_3DxDevice = new Device();
			_3DxSensor = _3DxDevice.Sensor;
			_3DxSensor.SensorInput += _3DxSensor_SensorInput;
			_3DxDevice.Connect();
		}

		[ExcludeFromCodeCoverage]
		private static void Shutdown3Dx()
		{
			// A null device means Connect3Dx never ran or Shutdown3Dx already did. The handler is
			// removed before disconnecting, and both fields are cleared so a later Connect3Dx
			// starts fresh.
			if (_3DxDevice == null)
			{
				return;
			}
			_3DxSensor.SensorInput -= _3DxSensor_SensorInput;
			_3DxDevice.Disconnect();
			_3DxSensor = null;
			_3DxDevice = null;
		}

		[ExcludeFromCodeCoverage]
		static void _3DxSensor_SensorInput()
		{
			// Sensor events are not tied to any view; with no active view they are dropped.
			if (_activeView == null)
			{
				return;
			}

			// Each axis is scaled by the sensor period, so the motion is proportional to the time
			// the event covers. E.g. a Period of 30 gives a zoom factor of 0.00333*30 = 0.0999 per
			// unit of Z translation.
			double time = _3DxSensor.Period;

			double scaleTransZ = 0.00333 * time;
			double scaleTransXY = 0.005 * time;
			double scaleRot = 0.00666 * time;

			// Z translation zooms with its sign flipped, X and Y translation pan with Y flipped,
			// and the rotation axis components weighted by the angle drive Rotate. All moves apply
			// at once with time 0.
			_activeView.Zoom(-_3DxSensor.Translation.Z * scaleTransZ, 0);
			_activeView.Pan(_3DxSensor.Translation.X * scaleTransXY, -_3DxSensor.Translation.Y * scaleTransXY, 0);
			_activeView.Rotate(
				_3DxSensor.Rotation.Y * _3DxSensor.Rotation.Angle * scaleRot,
				_3DxSensor.Rotation.X * _3DxSensor.Rotation.Angle * scaleRot,
				0);
		}

		[ExcludeFromCodeCoverage]
		private static void InitXInput()
		{
			XInputState state = new XInputState();
			// Only controller slot 0 is probed, and only when this is called; the result gates all
			// later polling in the render thread.
			_xControllerConnected = XInput.XInputGetState(0, ref state) == Win32.ERROR_SUCCESS;
		}

		[ExcludeFromCodeCoverage]
		private int Norm(int value, int deadZone)
		{
			// Shifts the value toward zero by the dead zone so output starts at 0 at the dead-zone
			// edge. A value inside the dead zone (a trigger below its threshold) gives 0.
			if (Math.Abs(value) <= deadZone)
			{
				return 0;
			}
			return value - (int)(deadZone * Math.Sign(value));
		}

		[ExcludeFromCodeCoverage]
		private void XInputUpdate(float frameTime)
		{
			// The previous buttons are saved before the poll overwrites _xInputState, for
			// press-edge detection further down.
			ushort prevButtons = _xInputState.Gamepad.wButtons;
			if (XInput.XInputGetState(0, ref _xInputState) == Win32.ERROR_SUCCESS)
			{
				Vector3 lookAt = LookAt;
				Vector3 lookFrom = LookFrom;
				Vector3 lookDir = lookAt - lookFrom;
				// The renderer's actual look direction is preferred; when it is zero, the camera
				// look vector is used instead.
				Vector3 eyeFrontDir = _cameraData.actualLookDir.ToDirection();
				if (eyeFrontDir == Vector3.ZeroVector)
				{
					eyeFrontDir = lookDir;
				}
				// Removing the UpVec component keeps forward motion level, so the left stick does
				// not change height.
				eyeFrontDir -= UpVec * UpVec.Dot(eyeFrontDir);
				eyeFrontDir.Normalize();

				bool update = false;
				// Right stick X yaws the look vector about UpVec around the eye: LookFrom stays
				// put and LookAt is rebuilt. With dead zone D, a reading of D+1000 gives Norm
				// 1000, and at frameTime 0.02 an angle of -5e-5*0.02*1000 = -0.001.
				if (_xInputState.Gamepad.sThumbRX > XInput.XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE || _xInputState.Gamepad.sThumbRX < -XInput.XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE)
				{
					var rotMat = new Matrix4(UpVec, -5e-5 * frameTime * Norm(_xInputState.Gamepad.sThumbRX, XInput.XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE));
					lookDir = rotMat.MultiplyVector(lookDir);
					lookAt = lookFrom + lookDir;
					update = true;
				}
				// Right stick Y pitches about the level right axis. Positive Y is refused once the
				// look vector is within PI/10 (18 degrees) of -UpVec, and negative Y once it is
				// within PI/10 of UpVec, so the pitch stops short of each pole.
				if ((_xInputState.Gamepad.sThumbRY > XInput.XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE && lookDir.Angle(-UpVec) > Math.PI / 10)
					|| (_xInputState.Gamepad.sThumbRY < -XInput.XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE && lookDir.Angle(UpVec) > Math.PI / 10))
				{
					var rotMat = new Matrix4(eyeFrontDir.Cross(UpVec), -5e-5 * frameTime * Norm(_xInputState.Gamepad.sThumbRY, XInput.XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE));
					lookDir = rotMat.MultiplyVector(lookDir);
					lookAt = lookFrom + lookDir;
					update = true;
				}
				// Left stick Y moves eye and target together along the level forward direction, at
				// twice the per-unit rate of the left-stick X strafe below.
				if (_xInputState.Gamepad.sThumbLY > XInput.XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE || _xInputState.Gamepad.sThumbLY < -XInput.XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE)
				{
					var translate = eyeFrontDir * 1e-4 * frameTime * Norm(_xInputState.Gamepad.sThumbLY, XInput.XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE);
					lookAt += translate;
					lookFrom += translate;
					update = true;
				}
				// Left stick X strafes along forward × UpVec, the view's right axis.
				if (_xInputState.Gamepad.sThumbLX > XInput.XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE || _xInputState.Gamepad.sThumbLX < -XInput.XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE)
				{
					var translate = eyeFrontDir.Cross(UpVec) * 5e-5 * frameTime * Norm(_xInputState.Gamepad.sThumbLX, XInput.XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE);
					lookAt += translate;
					lookFrom += translate;
					update = true;
				}
				// The left trigger lowers and the right trigger raises along UpVec; their terms
				// add, so equal presses cancel.
				if (_xInputState.Gamepad.bLeftTrigger > XInput.XINPUT_GAMEPAD_TRIGGER_THRESHOLD
					|| _xInputState.Gamepad.bRightTrigger > XInput.XINPUT_GAMEPAD_TRIGGER_THRESHOLD)
				{
					var translate = UpVec * -5e-3 * frameTime * Norm(_xInputState.Gamepad.bLeftTrigger, XInput.XINPUT_GAMEPAD_TRIGGER_THRESHOLD)
						+ UpVec * 5e-3 * frameTime * Norm(_xInputState.Gamepad.bRightTrigger, XInput.XINPUT_GAMEPAD_TRIGGER_THRESHOLD);
					lookAt += translate;
					lookFrom += translate;
					update = true;
				}

				if (_stereoMode == GraphicStereoMode.OculusVr)
				{
					// Only bits set now but clear in the previous poll count, so a held button
					// acts once.
					ushort pressed = (ushort)(_xInputState.Gamepad.wButtons & ~prevButtons);
					if ((pressed & XInput.XINPUT_GAMEPAD_X) != 0)
					{
						// X recenters the headset pose. B toggles the debug display only when the
						// build tag is "Developer".
						GfxInterop.ViewRenderer_OvrRecenterPose(_viewRenderer);
					}
					else if ((pressed & XInput.XINPUT_GAMEPAD_B) != 0
						&& ApiConfiguration.BuildTag == "Developer")
					{
						GfxInterop.ViewRenderer_OvrToggleDebugDisplay(_viewRenderer);
					}
				}

				// InternalSetCamera writes _camera directly, without FlyTo's distance clamp or
				// animation. This runs under the view's lock on the render thread before the
				// camera upload, so the flag sends the change in the same pass.
				if (update)
				{
					InternalSetCamera(lookAt, lookFrom, UpVec);
					_needUpdateCamera = true;
				}
			}
		}

		/// <summary>
		/// Maps the client pixel to normalized device coordinates, e.g. x=0 → -1, x=Width → +1, y=0
		/// → +1 (y is flipped), then unprojects through the inverse of projection·view.
		/// </summary>
		public Ray RayFromScreenPos(double x, double y)
		{
			double normX, normY;
			Matrix4 invVp;
			lock (_instanceLock)
			{
				// In windowless mode this refreshes _cameraData from a private renderer; otherwise
				// the matrices are the ones the render thread stored after its last pass.
				EnsureCameraData();
				normX = 2 * x / Width - 1;
				normY = 1 - 2 * y / Height;
				invVp = _cameraData.projectionTf.ToApi(false) * _cameraData.viewTf.ToApi(false);
			}
			// The inversion runs on a local copy outside the lock.
			invVp.Invert();

			Ray ray = new Ray();
			// The point on the far plane (depth 1) is unprojected, and the 1e-3 factor brings it
			// to the scale that the FloorSize and GridSpace properties also use.
			Vector3 far = new Vector3(invVp * new Vector4(normX, normY, 1.0, 1.0), true) * 1e-3;
			// Perspective rays start at the eye and pass through the far point. Orthographic rays
			// are parallel: the near-to-far difference gives the shared direction, and the near
			// point is projected onto the plane built from that direction and LookFrom.
			if (_camera.projection == GraphicProjection.Perspective)
			{
				ray.origin = LookFrom;
				ray.direction = far - ray.origin;
                ray.direction.Normalize();
			}
			else
			{
				Vector3 near = new Vector3(invVp * new Vector4(normX, normY, 0.0, 1.0), true) * 1e-3;
				ray.direction = far - near;
                ray.direction.Normalize();
				ray.origin = new Plane(ray.direction, LookFrom).ProjectPoint(near);
			}

			return ray;
		}

		/// <summary>
		/// Widens the ray by pickRadius pixels. Perspective gives a cone through SinAngle;
		/// orthographic gives a cylinder through Radius.
		/// </summary>
		public PickRay PickRayFromScreenPos(double x, double y, double pickRadius)
		{
			PickRay pickRay = new PickRay();
			pickRay.Ray = RayFromScreenPos(x, y);

			double vertFov = MathUtils.VertFovFromMaxFov(_camera.fFOV, Width, Height);
			if (_camera.projection == GraphicProjection.Perspective)
			{
				// vertFov*PI/360 is half the vertical FOV in radians. Its tangent, times
				// pickRadius over half the height, is the tangent of the cone's half-angle. E.g.
				// vertFov 30, Height 600, pickRadius 3: tan 15° = 0.268, ×3/300 = 0.00268, so the
				// angle is about 0.00268 rad.
				pickRay.SinAngle = (float)Math.Sin(Math.Atan(Math.Tan(vertFov * Math.PI / 360) * pickRadius / (Height * .5)));
				pickRay.Radius = 0;
			}
			else
			{
				double lookDist = (LookAt - LookFrom).Length();
				// World height of the view at the look distance, divided by the pixel height,
				// gives the size of one pixel; multiplied by pickRadius, that is the cylinder
				// radius.
				pickRay.Radius = (float)(pickRadius * MathUtils.HeightFromPersp(lookDist, vertFov) / Height);
			}

			pickRay.UseRadiusForSurf = false;
			pickRay.ProjType = _camera.projection;
			pickRay.PixelConst2 = _cameraData.pixelConst2;
        
			// Grid spacing is passed from the raw settings, which hold 1000 times the
			// GridSpaceX/GridSpaceY property values.
			pickRay.GridX = _settings.GridSpaceX;
			pickRay.GridY = _settings.GridSpaceY;

			return pickRay;
		} 

		/// <summary>
		/// Returns the nearest of the native scene hit (render lists chosen by primary/secondary),
		/// the floor hit and the UCS grid hit, or null when none hits. closestResult starts at
		/// MaxValue distance, so a floor or grid hit can win when the scene misses.
		/// </summary>
		public PickResult? SimplePick(PickRay ray, PickResultType type, bool primary, bool secondary)
		{
			bool hit = false;
			PickResult closestResult = new PickResult() { Distance = double.MaxValue };

			// With neither list requested, the native pick is skipped and only floor and grid are
			// tested.
			if (primary | secondary)
			{
				GfxRenderListType renderLists = GfxRenderListType.None;
				if (primary)
				{
					renderLists |= GfxRenderListType.Primary;
				}
				if (secondary)
				{
					renderLists |= GfxRenderListType.Secondary;
				}
				IntPtr pResults = GfxInterop.Pick_PickRay(
					_scene.NativeScene, _viewRenderer, new GfxPickRay(ray), type, GfxRenderFlags.FrontFacingTriangles, renderLists);
				GfxPickResult result;
				hit = GfxInterop.Pick_ClosestResult(pResults, out result);
				// The native result set is released right after its closest entry is read.
				GfxInterop.RefCounted_Release(pResults);
				if (hit)
				{
					closestResult = result.ToApi();
				}
			}

			// The floor is tested on the z=0 plane only when the ray points down or the floor is
			// opaque. It wins only if it is in front of the eye, nearer than any scene hit and
			// inside the floor rectangle.
			if (type.HasFlag(PickResultType.FloorMask) && ShowFloor && (ray.Ray.direction.z < 0 || FloorColor.A == 255))
			{
				// Ray-plane distance t solves origin.z + t·dir.z = 0; e.g. origin z 2 and dir z
				// -0.5 give t 4. A negative t lies behind the eye and is rejected below. z is then
				// set to exactly 0.
				double floorDist = -ray.Ray.origin.z / ray.Ray.direction.z;
				Vector3 floorPoint = ray.Ray.origin + ray.Ray.direction * floorDist;
				floorPoint.z = 0;

				if (floorDist >= 0 && floorDist < closestResult.Distance)
				{
					// FloorSize is the property rectangle, whose Top is min y and Bottom max y.
					if (FloorSize.Left <= floorPoint.x && floorPoint.x <= FloorSize.Right
						&& FloorSize.Top <= floorPoint.y && floorPoint.y <= FloorSize.Bottom)
					{
						hit = true;
						closestResult = new PickResult()
						{
							Type = PickResultType.FloorMask,
							Point = floorPoint,
							Distance = floorDist,
							GfxID = -1,
							BodyID = -1,
							FaceID = -1
						};
					}
				}
			}

			// The grid is tested in UCS-local space: the ray is moved by the inverse UCS,
			// intersected with local z=0, and the hit is snapped to the nearest grid node before
			// being mapped back to world.
			if (type.HasFlag(PickResultType.UCSGridMask) && ShowUCSGrid)
			{
				var ucsTfInv = UCS;
				ucsTfInv.InvertRigid();
				Ray ucsRay = new Ray(ucsTfInv.MultiplyPoint(ray.Ray.origin), ucsTfInv.MultiplyVector(ray.Ray.direction));
				// The inverse is rigid, so the ray direction keeps its length and this distance
				// compares directly with the world distances above.
				double floorDist = -ucsRay.origin.z / ucsRay.direction.z;
				Vector3 floorPoint = ucsRay.origin + ucsRay.direction * floorDist;
				floorPoint.z = 0;

				if (floorDist >= 0 && floorDist < closestResult.Distance)
				{
					// The floor box is moved into UCS space by the same inverse, so the bounds
					// test happens in local coordinates.
					BoundingBox bb = _settings.FloorSize.ToApi();
					bb = bb.TransformAffine(ucsTfInv);

					if (bb.min.x <= floorPoint.x && floorPoint.x <= bb.max.x
						&& bb.min.y <= floorPoint.y && floorPoint.y <= bb.max.y)
					{
						hit = true;
						// Snap example: GridSpaceX 1.0 turns x 2.4 into 2.0 and x 2.6 into 3.0.
						floorPoint.x = GridSpaceX * Math.Round(floorPoint.x / GridSpaceX);
						floorPoint.y = GridSpaceY * Math.Round(floorPoint.y / GridSpaceY);
						closestResult = new PickResult()
						{
							Type = PickResultType.UCSGridMask,
							Point = UCS.MultiplyPoint(floorPoint),
							Distance = floorDist,
							GfxID = -1,
							BodyID = -1,
							FaceID = -1
						};
					}
				}
			}

			if (!hit)
			{
				return default(PickResult?);
			}
			return closestResult;
		}

		/// <summary>
		/// Lazy iterator: the native result set is released when enumeration ends or is stopped.
		/// </summary>
		public System.Collections.Generic.IEnumerable<PickResult> Pick(PickRay ray, PickResultType filter)
		{
			// Only the primary render list is searched; results come in the order of the native
			// set.
			IntPtr pResults = GfxInterop.Pick_PickRay(
				_scene.NativeScene, _viewRenderer, new GfxPickRay(ray), filter, GfxRenderFlags.FrontFacingTriangles, GfxRenderListType.Primary);
			GfxPickResult result;
			try
			{
				while (GfxInterop.Pick_NextResult(pResults, out result))
				{
					yield return result.ToApi();
				}
			}
			finally
			{
				GfxInterop.RefCounted_Release(pResults);
			}
		}

		/// <summary>
		/// Finds the parts of one shape visible from outside. The shape is rendered alone from ten
		/// directions into 1024×1024 color-keyed bitmaps, and each distinct key is mapped back to a
		/// pick result.
		/// </summary>
		public async System.Threading.Tasks.Task<PickResult[]> GetVisible(IGfxShape obj)
		{
			var opt = ScreenshotOptions.HighResolution | ScreenshotOptions.TransparentBackground | ScreenshotOptions.NoShadows | ScreenshotOptions.NoMarkup
				| ScreenshotOptions.ColorKeying;

			// The temporary scene holds only this shape. AddRef keeps it alive until the release
			// at the end; the shape model is disposed as soon as its render list has been added.
			IntPtr scene = GfxInterop.Scene_Create();
			GfxInterop.RefCounted_AddRef(scene);
			GfxShapeModel model = new GfxShapeModel(obj);
			GfxInterop.Scene_AddRenderList(scene, model.NativeRenderList);
			model.Dispose();

			float fieldOfView = 30;
			var box = obj.GetBoundingBox(-1);
			var center = box.Center();
			// The distance at which the bounding sphere fits half the 30° field: e.g. diameter 2
			// gives 1/tan 15° ≈ 3.73.
			double lookDist = .5 * box.Diameter() / Math.Tan(Math.PI * fieldOfView / 360);

			GfxCamera camera = new GfxCamera
			{
				vLookAt = GfxVector3.FromPoint(center),
				vLookDir = new GfxVector3(0, 0, 0),
				projection = GraphicProjection.Perspective,
				fFOV = fieldOfView
			};

			// Cameras with directions / ups
			Vector3[] dirs = new Vector3[]
			{
				Vector3.XVector, Vector3.ZVector,
				Vector3.YVector, Vector3.ZVector,
				Vector3.ZVector, -Vector3.YVector,
				-Vector3.XVector, Vector3.ZVector,
				-Vector3.YVector, Vector3.ZVector,
				-Vector3.ZVector, Vector3.YVector,
				new Vector3(.5, .5, -.5), Vector3.ZVector,
				new Vector3(-.5, .5, -.5), Vector3.ZVector,
				new Vector3(.5, -.5, -.5), Vector3.ZVector,
				new Vector3(-.5, -.5, -.5), Vector3.ZVector,
			};

			// Keyed by 24-bit color, so each object is resolved once across all views. Keys the
			// renderer cannot resolve get GfxID -1 and are filtered out at the end.
			var results = new System.Collections.Generic.Dictionary<int, PickResult>();

			const int RES = 1024;

			// Steps two at a time: even entries are view directions, odd entries the up vector for
			// that view. The eye sits lookDist back from the center along the normalized
			// direction.
			for (int dir = 0; dir < dirs.Length; dir += 2)
			{
				Vector3 lookDir = dirs[dir];
				lookDir.Normalize();
				camera.vLookFrom = GfxVector3.FromPoint(center - lookDist * lookDir);
				camera.vUp = GfxVector3.FromDirection(dirs[dir + 1]);
				var rect = new Rectangle(0, 0, RES, RES);

				using (var bitmap = await RenderToBitmap(scene, camera, rect.Width, rect.Height, opt))
				{
					// Rows are copied one at a time through Stride, because a row in memory may be
					// longer than Width*4 bytes.
					var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					int[] pixelRow = new int[rect.Width];
					for (int y = 0; y < rect.Height; y++)
					{
						System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixelRow, 0, rect.Width);
						for (int x = 0; x < rect.Width; x++)
						{
							int pixel = pixelRow[x];
							// A zero alpha byte marks background (the background is rendered
							// transparent), so the pixel is skipped. The low 24 bits are the color
							// key.
							if ((pixel & 0xff000000) == 0)
							{
								continue;
							}
							int colorKey = pixel & 0x00ffffff;
							if (!results.ContainsKey(colorKey))
							{
								GfxPickResult pr;
								// The key is looked up on the static bitmap renderer that produced
								// the image.
								if (GfxInterop.Renderer_FindColorKey(_bitmapRenderer, colorKey, out pr))
								{
									results.Add(colorKey, pr.ToApi());
								}
								else
								{
									results.Add(colorKey, new PickResult() { GfxID = -1 });
								}
							}
						}
					}
					bitmap.UnlockBits(data);
				}
			}

			// Drops the reference taken when the scene was created.
			GfxInterop.RefCounted_Release(scene);

			return results.Values.Where(r => r.GfxID != -1).ToArray();
		}

		/// <summary>
		/// Same color-key scan as GetVisible, but of the view's own scene and camera at window
		/// size, limited to rect.
		/// </summary>
		public async System.Threading.Tasks.Task<PickResult[]> PickVisible(Rectangle rect)
		{
			var opt = ScreenshotOptions.HighResolution | ScreenshotOptions.TransparentBackground | ScreenshotOptions.NoShadows | ScreenshotOptions.NoMarkup
				| ScreenshotOptions.ColorKeying;

			// Render color keyed view
			var results = new System.Collections.Generic.Dictionary<int, PickResult>();

			using (var bitmap = await RenderToBitmap(null, Width, Height, opt, null, null, null))
			{
				// The rectangle is clamped to the bitmap; one entirely outside it reads no pixels
				// and yields an empty array.
				rect = Rectangle.Intersect(rect, new Rectangle(Point.Empty, bitmap.Size));
				if (rect.Width > 0 && rect.Height > 0)
				{
					var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					int[] pixelRow = new int[rect.Width];
					for (int y = 0; y < rect.Height; y++)
					{
						// Scan0 points at rect's top-left corner, so x and y here are relative to
						// rect.
						System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixelRow, 0, rect.Width);
						for (int x = 0; x < rect.Width; x++)
						{
							int pixel = pixelRow[x];
							if ((pixel & 0xff000000) == 0)
							{
								continue;
							}
							int colorKey = pixel & 0x00ffffff;
							if (!results.ContainsKey(colorKey))
							{
								GfxPickResult pr;
								if (GfxInterop.Renderer_FindColorKey(_bitmapRenderer, colorKey, out pr))
								{
									results.Add(colorKey, pr.ToApi());
								}
								else
								{
									results.Add(colorKey, new PickResult() { GfxID = -1 });
								}
							}
						}
					}
					bitmap.UnlockBits(data);
				}
			}

			return results.Values.Where(r => r.GfxID != -1).ToArray();
		}

		/// <summary>
		/// Box selection: the four corner rays bound a frustum, passed to the native picker as four
		/// side planes plus a near plane.
		/// </summary>
		public System.Collections.Generic.IEnumerable<PickResult> Pick(Rectangle rect, PickResultType filter)
		{
			Ray[] rays = new Ray[4];
			// Corner order is bottom-left, top-left, top-right, bottom-right; the plane
			// construction below depends on it.
			rays[0] = RayFromScreenPos(rect.Left, rect.Bottom);
			rays[1] = RayFromScreenPos(rect.Left, rect.Top);
			rays[2] = RayFromScreenPos(rect.Right, rect.Top);
			rays[3] = RayFromScreenPos(rect.Right, rect.Bottom);

			GfxPickBox box;
			box.ray0 = new GfxRay(rays[0]);
			box.ray1 = new GfxRay(rays[1]);
			box.ray2 = new GfxRay(rays[2]);
			box.ray3 = new GfxRay(rays[3]);

			// Each ray gives its origin and the point one unit along it, so two neighbouring rays
			// define each side plane.
			Vector3[] points = new Vector3[8]
			{
				rays[0].origin,
				rays[0].origin + rays[0].direction,
                
				rays[1].origin,
				rays[1].origin + rays[1].direction,

				rays[2].origin,
				rays[2].origin + rays[2].direction,

				rays[3].origin,
				rays[3].origin + rays[3].direction
			};

			// The planes join neighbouring rays: 0–1 left, 1–2 top, 2–3 right, 3–0 bottom. The
			// order of the three points sets the direction of each plane's normal.
			box.plane0 = new GfxVector4(new Plane(points[0], points[1], points[3]));
			box.plane1 = new GfxVector4(new Plane(points[2], points[3], points[5]));
			box.plane2 = new GfxVector4(new Plane(points[4], points[5], points[7]));
			box.plane3 = new GfxVector4(new Plane(points[6], points[7], points[1]));

			Vector3 camFrontDir = LookAt - LookFrom;
			camFrontDir.Normalize();
			// The near plane has the view direction as normal and offset -n·LookFrom, so it passes
			// through the eye.
			double camFrontDist = camFrontDir.Dot(LookFrom);
			box.plane4 = new GfxVector4(new Plane(camFrontDir, -camFrontDist));

			box.viewId = _windowSettings.ViewId;
			box.projection = _camera.projection;
			box.pixelConst2 = _cameraData.pixelConst2;

			// The finally block releases the native set when enumeration ends or is abandoned.
			IntPtr pResults = GfxInterop.Pick_PickBox(_scene.NativeScene, _viewRenderer, box, filter, GfxRenderFlags.FrontFacingTriangles, GfxRenderListType.Primary);
			GfxPickResult result;
			try
			{
				while (GfxInterop.Pick_NextResult(pResults, out result))
				{
					yield return result.ToApi();
				}
			}
			finally
			{
				GfxInterop.RefCounted_Release(pResults);
			}
		}

		#region Settings

		/// <summary>
		/// Changes _settings under the instance lock so the render thread never sees a half-applied
		/// change, then flags it for upload. The render thread is woken only once a renderer
		/// exists; before that the flag waits for the first pass.
		/// </summary>
		private void UpdateSetting(Action a)
		{
			lock (_instanceLock)
			{
				a();
				_needUpdateSettings = true;
			}
			if (_viewRenderer != IntPtr.Zero)
			{
				_renderEvent.Set();
			}
		}

		/// <summary>
		/// At most one view has stereo on; StereoMode enforces this, and the render thread reads
		/// this view's mode to switch to continuous rendering.
		/// </summary>
		public static GraphicView ActiveStereoView
		{
			get; private set;
		}

		internal GfxScene Scene
		{
			get { return _scene; }
		}

		public System.Drawing.Color BackgroundColorTop
		{
			get { return _settings.BgColorTop.ToApi(); }
			set { UpdateSetting(() => _settings.BgColorTop = new GfxColor(value)); }
		}

		public System.Drawing.Color BackgroundColorBottom
		{
			get { return _settings.BgColorBottom.ToApi(); }
			set { UpdateSetting(() => _settings.BgColorBottom = new GfxColor(value)); }
		}

		public GraphicRepresentation Representation
		{
			get { return _settings.Representation; }
			set { UpdateSetting(() => _settings.Representation = value); }
		}

		public GraphicDetailLevel DetailLevel
		{
			get { return _settings.LevelOfDetail; }
			set { UpdateSetting(() => _settings.LevelOfDetail = value); }
		}

		public bool BackfaceCulling
		{
			get { return _settings.BackfaceCulling; }
			set { UpdateSetting(() => _settings.BackfaceCulling = value); }
		}

		public double ScreenSizeThreshold
		{
			get
			{
				return _settings.ScreenSizeThreshold;
			}
			set { UpdateSetting(() => _settings.ScreenSizeThreshold = (float)value); }
		}

		public GraphicProjection Projection
		{
			get
			{
				return _camera.projection;
			}
			// Projection belongs to the camera, so it goes through UpdateCamera, not
			// UpdateSetting.
			set { UpdateCamera(() => _camera.projection = value); }
		}

		public bool RenderShadows
		{
			get { return _settings.RenderShadows; }
			set { UpdateSetting(() => _settings.RenderShadows = value); }
		}

		public bool SimpleLighting
		{
			get
			{
				return _settings.SimpleLighting;
			}
			set
			{
				// Without advanced lighting the constructor forces simple lighting on, and writes
				// here are ignored.
				if (!ApiServices.Graphics.Caps.SupportsAdvancedLighting)
					return;

				UpdateSetting(() => _settings.SimpleLighting = value);
			}
		}

		public static bool RenderDynamic
		{
			get { return _renderDynamic; }
			set
			{
				// Turning dynamic rendering off marks every view for redraw, so each is rendered
				// again without the Dynamic flag.
				if (value != _renderDynamic)
				{
					_renderDynamic = value;
					if (!_renderDynamic)
					{
						lock (_staticLock)
						{
							foreach (GraphicView wnd in _views)
							{
								wnd._needRedraw = true;
							}
						}
						_renderEvent.Set();
					}
				}
			}
		}

		public bool ShowFloor
		{
			get { return _settings.ShowFloor; }
			set { UpdateSetting(() => _settings.ShowFloor = value); }
		}

		public System.Drawing.Color FloorColor
		{
			get { return _settings.FloorColor.ToApi(); }
			set { UpdateSetting(() => _settings.FloorColor = new GfxColor(value)); }
		}

		public RectangleF FloorSize
		{
			get
			{
				// Converts the native box with a factor of 0.001: min (-1000,-1000) and max
				// (1000,1000) become X=-1, Y=-1, Width=2, Height=2. Top maps to min y.
				return new RectangleF(_settings.FloorSize.min.x * 0.001f, _settings.FloorSize.min.y * 0.001f,
					(_settings.FloorSize.max.x - _settings.FloorSize.min.x) * 0.001f, (_settings.FloorSize.max.y - _settings.FloorSize.min.y) * 0.001f);
			}
			set
			{
				// The inverse of the getter: ×1000, with z fixed at 0.
				UpdateSetting(() => _settings.FloorSize = new GfxBoundingBox()
				{
					min = new GfxVector3(value.Left * 1e3f, value.Top * 1e3f, 0),
					max = new GfxVector3(value.Right * 1e3f, value.Bottom * 1e3f, 0)
				});
			}
		}

		/// <summary>
		/// Read by the render thread on each pass; when true, the floor is grown to fit the scene.
		/// </summary>
		public bool FloorAutoSize
		{
			get; set;
		}

		public bool ShowUCSFrame
		{
			get { return _settings.ShowUcsFrame; }
			set { UpdateSetting(() => _settings.ShowUcsFrame = value); }
		}

		public bool ShowUCSGrid
		{
			get { return _settings.ShowUcsGrid; }
			set { UpdateSetting(() => _settings.ShowUcsGrid = value); }
		}

		public Matrix4 UCS
		{
			get { return _settings.UcsMatrix.ToApi(true); }
			set { UpdateSetting(() => _settings.UcsMatrix = new GfxMatrix4(value, true)); }
		}

		public double GridSpaceX
		{
			// Stored ×1000 in the native settings: a value of 0.5 stores 500.
			get { return _settings.GridSpaceX * 1e-3; }
			set { UpdateSetting(() => _settings.GridSpaceX = (float)(value * 1000)); }
		}

		public double GridSpaceY
		{
			get { return _settings.GridSpaceY * 1e-3; }
			set { UpdateSetting(() => _settings.GridSpaceY = (float)(value * 1000)); }
		}

		public System.Drawing.Color BackgroundColor
		{
			// The setter sets both gradient ends; the getter reports only the top one.
			get { return _settings.BgColorTop.ToApi(); }
			set
			{
				UpdateSetting(() => _settings.BgColorTop = _settings.BgColorBottom = new GfxColor(value));
			}
		}

		public bool ShowCoordinateSystem
		{
			get { return _settings.ShowCoordSystem; }
			set { UpdateSetting(() => _settings.ShowCoordSystem = value); }
		}

		public bool ShowButtons
		{
			get
			{
				return _settings.ShowScreenSprites;
			}
			set
			{
				UpdateSetting(() => _settings.ShowScreenSprites = value);
			}
		}

		public bool SuspendRedraw
		{
			get
			{
				return _suspendRedraw;
			}
			set
			{
				// Resuming wakes the render thread only if something was flagged while redraw was
				// suspended.
				bool needRedraw = false;
				lock (_instanceLock)
				{
					_suspendRedraw = value;
					needRedraw = _needRedraw || _needUpdateCamera || _needUpdateLights || _needUpdateSettings;
				}
				if (!_suspendRedraw && needRedraw)
				{
					_renderEvent.Set();
				}
			}
		}

		public void SetRubberband(System.Drawing.Rectangle rect)
		{
			lock (_instanceLock)
			{
				// The rectangle and its flag change together under the lock, so the render thread
				// uploads a consistent rectangle.
				_rubberbandRect = rect;
				_needUpdateRubberband = true;
			}
			_renderEvent.Set();
		}

		public bool HighlightBackFaces
		{
			get
			{
				return _settings.HighlightBackFaces;
			}
			set
			{
				UpdateSetting(() => _settings.HighlightBackFaces = value);
			}
		}

		public bool TouchNavigation
		{
			get; set;
		}

		public ClipPlane ClipPlane
		{
			get
			{
				return _apiClipPlane;
			}
			set
			{
				// The handler is removed while the old objects are held and added back after the
				// change, so there is one subscription while any API camera, light set or clip
				// plane is held.
				UpdateApiSubscription(false);
				_apiClipPlane = value;
				UpdateApiSubscription(true);

				UpdateSetting(() =>
				{
					// EnableClipPlane follows null. The plane itself is copied only when present;
					// otherwise the previous value stays in settings.
					_settings.EnableClipPlane = _apiClipPlane != null;
					if (_apiClipPlane != null)
					{
						_settings.ClipPlane = new GfxVector4(_apiClipPlane.Plane);
					}
				});
			}
		}

		public int MultiSampleCount
		{
			get { return _windowSettings.MultiSampleCount; }
			set
			{
				// A window-level change, so _needUpdateWindow makes the render thread reapply the
				// window settings.
				lock (_instanceLock)
				{
					_windowSettings.MultiSampleCount = value;
					_needUpdateWindow = true;
				}

				if (_viewRenderer != IntPtr.Zero)
				{
					_renderEvent.Set();
				}
			}
		}

		public GraphicStereoMode StereoMode
		{
			get { return _stereoMode; }
			set
			{
				if (value == _stereoMode)
				{
					return;
				}
				// ActiveStereoView is still set while a stereo mode is on, so switching straight
				// from one stereo mode to another also throws.
				if (value != GraphicStereoMode.None && ActiveStereoView != null)
				{
					throw new InvalidOperationException("Cannot enable stereo if already enabled on some view.");
				}

				lock (_instanceLock)
				{
					if (value == GraphicStereoMode.OculusVr)
					{
						// A missing headset, or no advanced lighting below, returns silently and
						// leaves the mode unchanged.
						if (!GfxInterop.OculusRiftConnected())
						{
							return;
						}
					}
					else if (value == GraphicStereoMode.OpenVR)
					{
						if (!GfxInterop.OpenVRConnected())
						{
							return;
						}
					}
					if (value != GraphicStereoMode.None)
					{
						if (!GraphicControl.Capabilities.SupportsAdvancedLighting)
							return;

						_stereoSettings.RiftMirror = (bool)ABB.Robotics.RobotStudio.Options.GetValue("RobotStudio", "Graphics.Rift.Mirror");
						// Quality is read as a percentage and turned into a factor, e.g. 150 →
						// 1.5.
						_stereoSettings.RiftQuality = (int)ABB.Robotics.RobotStudio.Options.GetValue("RobotStudio", "Graphics.Rift.Quality") / 100.0f;
						_stereoSettings.AllowMultiSampling = !(bool)ABB.Robotics.RobotStudio.Options.GetValue("RobotStudio", "Graphics.Stereo.DisableAA");

						// Stereo needs advanced lighting. SimpleLighting's setter takes
						// _instanceLock again, which works because Monitor locks are reentrant on
						// the same thread.
						SimpleLighting = false;
					}

					_stereoMode = value;
					_needUpdateStereoMode = true;
					_needRedraw = true;
				}

				// Set outside the lock. The render thread reads ActiveStereoView at the start of
				// each loop to decide between waiting and continuous rendering.
				if (_stereoMode != GraphicStereoMode.None)
				{
					ActiveStereoView = this;
				}
				else
				{
					ActiveStereoView = null;
				}

				_renderEvent.Set();
			}
		}

		public bool AutoAlpha
		{
			get { return _settings.AutoAlpha; }
			set { UpdateSetting(() => _settings.AutoAlpha = value); }
		}

		#endregion
	}
}
