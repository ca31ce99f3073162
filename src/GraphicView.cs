/*
 * Core of the view. One static background render thread serves every live GraphicView, and
 * UI-thread code talks to it through dirty flags and queued actions guarded by each view's
 * _instanceLock. A change to camera, settings, lights, window size or stereo mode sets a
 * _needUpdate flag and signals _renderEvent; the thread wakes, uploads what is flagged to the
 * native renderer, advances fly animations and gamepad input, renders, reads back camera data and
 * runs queued render actions. Off-screen images for screenshots and color-key picking go through
 * one static bitmap renderer, run as render actions. The class also manages the native renderer
 * from handle creation to Shutdown, the cursor, fading on-screen buttons and syncing with API
 * camera, light and clip-plane objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;

namespace RobotStudio.Services.Graphics
{
	public partial class GraphicView : GraphicViewBase, IApiGfxView
    {
        #region Static

        /// <summary>
        /// Receives 3D mouse and gamepad input; set on handle creation and on focus.
        /// </summary>
        static GraphicView _activeView;
        /// <summary>
        /// Auto-reset, so each Set wakes the render thread for one pass, and several Sets before it
        /// wakes merge into one.
        /// </summary>
        static readonly AutoResetEvent _renderEvent = new AutoResetEvent(false);
        /// <summary>
        /// Views with a live native renderer; the render thread walks it under _staticLock.
        /// </summary>
        static readonly HashSet<GraphicView> _views = new HashSet<GraphicView>();
        static readonly object _staticLock = new object();
        static bool _renderDynamic;
        static Thread _renderThread;
        static int _nextViewId = 1;
		static readonly Stopwatch _renderStopWatch = new Stopwatch();
        /// <summary>
        /// Created on first use and shared by all views; deleted when the last view shuts down.
        /// </summary>
        static IntPtr _bitmapRenderer;
        static GfxWindowSettings _bitmapWindowSettings;
        /// <summary>
        /// Volatile because the render thread reads it without a lock.
        /// </summary>
        static volatile bool _shutdownRenderThread = false;
        public static bool Windowless { get; set; }
        static GfxLightData[] _defaultLights;

        static GraphicView()
        {
            // The context of the thread that first touches the class; headset input is posted back
            // to it.
            _syncCtx = SynchronizationContext.Current;

            _renderThread = new Thread(RenderThread);
            // A background thread, so it does not keep the process alive.
            _renderThread.IsBackground = true;
            _renderThread.Start();

            // Shadow-casting lights come first, the same order UpdateLights uses.
            _defaultLights = GraphicsRoot.CreateDefaultLights()
                .OrderByDescending(l => l.CastShadows)
                .Select(l => new GfxLightData(l))
                .ToArray();
        }

        #endregion

        private readonly object _instanceLock = new object();
        /// <summary>
        /// Run on the render thread after the view's next pass with false; Shutdown runs any left
        /// over with true to cancel them.
        /// </summary>
        private List<Action<bool>> _renderActions = new List<Action<bool>>();

        private IntPtr _viewRenderer;
        private GfxScene _scene;
        private GfxCamera _camera;
        private GfxWindowSettings _windowSettings;
        private GfxViewSettings _settings;
        private bool _needUpdateSettings;
        private bool _needUpdateCamera;
        private bool _needUpdateLights;
        private bool _needUpdateRubberband;
        private bool _needUpdateWindow;
        private bool _needUpdateStereoMode;
        /// <summary>
        /// Written by the render thread after each pass; read by picking and projection.
        /// </summary>
        private GfxViewData _cameraData;
        private List<IApiGfxSprite> _sprites = new List<IApiGfxSprite>();
        private bool _needRedraw;
        private GfxLightData[] _lights;
        private Cursor _defaultCursor;
        private Cursor _transientCursor;
        /// <summary>
        /// Set by a blocking Redraw and signalled by the render thread after a pass.
        /// </summary>
        private TaskCompletionSource<object> _redrawTask;
        private bool _suspendRedraw;
        private GfxButton _trackButton;
        private GfxButton _trackButtonDown;
        private DateTime _lastButtonUpdate = DateTime.MinValue;
        private System.Windows.Forms.Timer _buttonTimer;
        private Rectangle _rubberbandRect = Rectangle.Empty;
        private Stopwatch _frameStopWatch = new Stopwatch();
        private Camera _apiCamera;
        private LightCollection _apiLights;
        private ClipPlane _apiClipPlane;
        private bool _virtualTime;
        private float _currentVirtualTime;
        private float _frameTime;
        private int _redrawCount;
        private GraphicStereoMode _stereoMode;
        private GfxStereoSettings _stereoSettings;
        private uint _lastOvrInputState;
        private string _curViewPointName;
        private static SynchronizationContext _syncCtx;

        private List<GfxViewState> _viewStates = new List<GfxViewState>();
        private Stopwatch _viewStateStopWatch = new Stopwatch();
        private Window _owningWindow;
        private Form _owningForm;
        private System.Windows.Forms.Timer _viewStateTimer = new System.Windows.Forms.Timer();
        private List<Keys> _currentKeys = new List<Keys>();
        private GfxViewState _currentViewState;
        private double _lastViewStateUpdate;
        private bool _hasMouseCapture;

        /// <summary>
        /// Flight endpoints stored as target, unit direction and distance, so the render thread can
        /// interpolate direction and distance separately.
        /// </summary>
        class FlyParams
        {
            public struct Camera
            {
                public Vector3 lookAt;
                public Vector3 lookDir;
                public Vector3 upVec;
                public double lookDist;
                public Camera(Vector3 lookAt, Vector3 lookFrom, Vector3 upVec)
                {
                    Vector3 dir = lookAt - lookFrom;
                    this.lookAt = lookAt;
                    this.lookDist = dir.Length();
                    dir.Normalize();
                    this.lookDir = dir;
                    this.upVec = upVec;
                }
            }

            public Camera from;
            public Camera to;
            public DateTime start;
            public double duration;
        }

        private FlyParams _flyParams;
        private GfxCamera _preExamineCamera;

        #region Construct / destruct

        public GraphicView(int multiSampleCount)
        {
            // View ids come from a static counter. The multisample count is capped at the device
            // maximum.
            _windowSettings.ViewId = _nextViewId++;
            _windowSettings.MultiSampleCount = Math.Min(ApiServices.Graphics.Caps.MaxMultiSampleCount, multiSampleCount);
            DefaultCursor = null;
            
            // Set default camera
            _camera = new GfxCamera();
            // Default camera with Z up, looking from behind and above toward the origin region.
            _camera.vUp = new GfxVector3(0, 0, 1);
            _camera.vLookAt = new GfxVector3(0, 0, 200);
            _camera.vLookFrom = new GfxVector3(0, -4000, 3000);
            _camera.fFOV = 30;
            _camera.projection = GraphicProjection.Perspective;
            _needUpdateCamera = true;

            // Set default view settings
            _settings.BgColorTop = new GfxColor(Color.White);
            _settings.BgColorBottom = new GfxColor(Color.LightBlue);
            _settings.SimpleLightAmbientColor = new GfxColor(0.2f, 0.2f, 0.196f, 1f);
            _settings.SimpleLightDiffuseColor = new GfxColor(1f, 1f, 0.98f, 1f);
            _settings.SimpleLightSpecularColor = new GfxColor(0.4f, 0.4f, 0.392f, 1f);
            _settings.Representation = GraphicRepresentation.Standard;
            _settings.LevelOfDetail = GraphicDetailLevel.Fine;
            _settings.ScreenSizeThreshold = 2;
            _settings.BackfaceCulling = true;
            _settings.RenderShadows = true;
            _settings.SimpleLighting = false;
            if (!ApiServices.Graphics.Caps.SupportsAdvancedLighting)
            {
                _settings.SimpleLighting = true;
            }
            _settings.OutlineWidth = 2;
            _settings.GridSpaceX = 1000;
            _settings.GridSpaceY = 1000;
            _settings.FloorSize = new GfxBoundingBox()
            {
                min = new GfxVector3(-1000, -1000, 0),
                max = new GfxVector3(1000, 1000, 0)
            };
            // An alpha of 0.4 means SimplePick tests the floor only for rays pointing down.
            _settings.FloorColor = new GfxColor(0.8f, 0.8f, 0.8f, 0.4f);
            _settings.ShowUcsGrid = true;
            _settings.ShowUcsFrame = false;
            _settings.UcsMatrix = new GfxMatrix4(Matrix4.Identity, true);
            _settings.HighlightBackFaces = false;
            _settings.EnableClipPlane = false;
            _needUpdateSettings = true;
            FloorAutoSize = true;

            // _apiLights is null at this point, so the default lights are taken; no renderer
            // exists yet, so nothing is woken.
            UpdateLights();

            _scene = new GfxScene();

            _buttonTimer = new System.Windows.Forms.Timer();
            _buttonTimer.Interval = 100;
            _buttonTimer.Tick += _buttonTimer_Tick;

            InitNavigation();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Shutdown returns early when the renderer is already gone, so running it here after
            // OnHandleDestroyed is harmless.
            Shutdown();

            if (_scene != null)
            {
                _scene.Dispose();
                _scene = null;
            }
            
            GC.SuppressFinalize(this);
        }

        ~GraphicView()
        {
            if (_scene != null)
            {
                _scene.Dispose();
                _scene = null;
            }
        }

        /// <summary>
        /// Sets the flag, wakes the thread and waits for it to exit; the thread checks the flag
        /// after every wait.
        /// </summary>
        public static void ShutdownRenderThread()
        {
            if (_renderThread != null)
            {
                _shutdownRenderThread = true;
                _renderEvent.Set();
                _renderThread.Join();
                _renderThread = null;
            }
        }

		/// <summary>
		/// Queued under the instance lock; the render thread runs the action after this view's next
		/// pass.
		/// </summary>
		private void AddRenderAction(Action<bool> a)
		{
			lock (_instanceLock)
			{
				_renderActions.Add(a);
			}
			_renderEvent.Set();
		}

        [ExcludeFromCodeCoverage]
        protected override void OnHandleCreated(EventArgs ea)
        {
            base.OnHandleCreated(ea);

            // Windowless views get no window renderer here; EnsureCameraData creates one when
            // needed.
            if (Windowless)
            {
                return;
            }

            _windowSettings.hWnd = Handle;
            _windowSettings.Width = ClientSize.Width;
            _windowSettings.Height = ClientSize.Height;
            
            try
            {
                _viewRenderer = GfxInterop.CreateViewRenderer();
                
                // A negative HRESULT becomes an exception, caught below.
                int hr = GfxInterop.Renderer_SetWindowSettings(_viewRenderer, _windowSettings);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
                GfxInterop.Renderer_SetScene(_viewRenderer, _scene.NativeScene);
            }
            catch (Exception ex)
            {
                // A partly created renderer is deleted and the error logged. The view is then
                // never added to _views and is never rendered.
                if (_viewRenderer != IntPtr.Zero)
                {
                    GfxInterop.DeleteRenderer(_viewRenderer);
                    _viewRenderer = IntPtr.Zero;
                }
                ApplicationLogger.LogException("Failed to create view renderer", ex);
                return;
            }

            lock (_staticLock)
            {
                _views.Add(this);
                // The first live view initializes the 3D mouse and the gamepad.
                if (_views.Count == 1)
                {
                    Init3Dx();
                    InitXInput();
                }
            }

            // Walks up the parents to the nearest registered window or form, so the view shuts
            // down when that owner closes.
            for (Control c = Parent; c != null && (_owningWindow == null && _owningForm == null); c = c.Parent)
            {
                _owningWindow = UIEnvironment.Windows[c];
                _owningForm = c as Form;
            }

            if (_owningWindow != null)
            {
                _owningWindow.Closed += Owner_Closed;
            }
            if (_owningForm != null)
            {
                _owningForm.Disposed += Owner_Closed;
            }
            _renderEvent.Set();
            _activeView = this;
        }

        private void Owner_Closed(object sender, EventArgs e)
        {
            Shutdown();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Shutdown();
            base.OnHandleDestroyed(e);
        }

        [ExcludeFromCodeCoverage]
        private void Shutdown()
        {
            // No renderer means the view was already shut down or never created one, so repeated
            // calls do nothing.
            if (_viewRenderer == IntPtr.Zero)
            {
                return;
            }

            if (_owningWindow != null)
            {
                _owningWindow.Closed -= Owner_Closed;
                _owningWindow = null;
            }
            if (_owningForm != null)
            {
                _owningForm.Disposed -= Owner_Closed;
                _owningForm = null;
            }

            // The active view passes to whichever control is active, and is cleared if that is
            // still this view.
            if (GraphicControl.ActiveGraphicControl != null)
            {
                _activeView = GraphicControl.ActiveGraphicControl.GetView() as GraphicView;
            }
            if (_activeView == this)
            {
                _activeView = null;
            }
            // Stereo is turned off first, and the render thread is given up to 2 s to handle it,
            // detected through a marker action, before the renderer is deleted.
            if (StereoMode != GraphicStereoMode.None)
            {
                StereoMode = GraphicStereoMode.None;

                // Wait for HMD to be shut down (or timeout in case of shutdown)
                TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
                AddRenderAction(_ => tcs.SetResult(null));
                tcs.Task.Wait(2000);
            }

            lock (_staticLock)
            {
                // Holding _staticLock keeps the render thread out. Pending actions get
                // cancelled=true, so awaited RenderToBitmap tasks end as cancelled.
                foreach (var a in _renderActions)
                {
                    // Cancel all pending actions
                    a(true);
                }
                _renderActions.Clear();

                _views.Remove(this);
                // The last view deletes the shared bitmap renderer and releases the 3D mouse.
                if (_views.Count == 0)
                {
                    GfxInterop.DeleteRenderer(_bitmapRenderer);
                    _bitmapRenderer = IntPtr.Zero;
                    _bitmapWindowSettings.Width = _bitmapWindowSettings.Height = 0;
                    Shutdown3Dx();
                }

                GfxInterop.DeleteRenderer(_viewRenderer);
                _viewRenderer = IntPtr.Zero;
            }

            if (_viewStateTimer != null)
            {
                _viewStateTimer.Tick -= _viewStateTimer_Tick;
                _viewStateTimer.Stop();
                _viewStateTimer.Dispose();
                _viewStateTimer = null;
            }

            if (_buttonTimer != null)
            {
                _buttonTimer.Tick -= _buttonTimer_Tick;
                _buttonTimer.Stop();
                _buttonTimer.Dispose();
                _buttonTimer = null;
            }


            if (_touchProcessor != null)
            {
                _touchProcessor.Dispose();
                _touchProcessor = null;
            }


            foreach (IDisposable c in _viewStates.OfType<IDisposable>())
            {
                c.Dispose();
            }
            _viewStates.Clear();
        }

        #endregion

        #region Rendering

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A paint request forces a full redraw on the next pass.
            _needRedraw = true;
            _renderEvent.Set();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Without a renderer, the size is picked up when the handle is created.
            if (_viewRenderer != IntPtr.Zero)
            {
                lock (_instanceLock)
                {
                    _windowSettings.Width = ClientSize.Width;
                    _windowSettings.Height = ClientSize.Height;
                    _needUpdateWindow = true;
                }
                _renderEvent.Set();
            }
        }

        [ExcludeFromCodeCoverage]
        private static void RenderThread()
        {
            GraphicStereoMode activeStereoMode = GraphicStereoMode.None;
            double prevFPSMeasureTime = 0;
            long frames = 0;
            _renderStopWatch.Start();

            long prevLoopTime = 0;
            int minWaitTime = int.MaxValue;
            while (true)
            {
                // The stereo mode of the one stereo view sets the pacing: with none the thread
                // waits for a signal; with stereo it loops without waiting.
                activeStereoMode = ActiveStereoView != null ? ActiveStereoView._stereoMode : GraphicStereoMode.None;
                int waitTime = -1;
                // waitTime -1 means wait until signalled; otherwise it is the earliest wake asked
                // for in the last pass, counted from that pass's start. E.g. prevLoopTime 1000,
                // minWaitTime 25, now 1010 → wait 15 ms.
                if (minWaitTime < int.MaxValue)
                {
                    waitTime = (int)(prevLoopTime + minWaitTime - _renderStopWatch.ElapsedMilliseconds);
                    if (waitTime < 0)
                    {
                        waitTime = 0;
                    }
                }

                if (activeStereoMode == GraphicStereoMode.None)
                {
                    // Process all messages in queue, then render
                    _renderEvent.WaitOne(waitTime);
                }

                if (_shutdownRenderThread)
                {
                    return;
                }

                long loopTime = _renderStopWatch.ElapsedMilliseconds;
                minWaitTime = int.MaxValue;

                if (activeStereoMode != GraphicStereoMode.None)
                {
                    // Continous rendering.
                    frames++;
                    // Every 100 stereo frames the frame rate goes to the status bar: 100 frames in
                    // 1.25 s give 80.
                    if (frames % 100 == 0)
                    {
                        double time = _renderStopWatch.Elapsed.TotalSeconds;
                        double diff = time - prevFPSMeasureTime;
                        prevFPSMeasureTime = time;
                        diff /= 100;
                        double fps = 1 / diff;

                        UIEnvironment.StatusBar.Text = frames.ToString() + " : " + fps.ToString("0.##");
                    }
                }

				// The whole pass holds _staticLock; each view's state is read under its
				// _instanceLock, which is released during the native render so UI threads can
				// queue changes.
				lock (_staticLock)
				{
					foreach (GraphicView wnd in _views)
					{
						IntPtr viewRenderer = wnd._viewRenderer;
						bool cameraChanged = false;
						bool needRedraw = false;

						lock (wnd._instanceLock)
						{
							if (activeStereoMode != GraphicStereoMode.None)
							{
								wnd._needRedraw = true;
							}

							// Suspended views are skipped entirely and keep their dirty flags.
							if (wnd._suspendRedraw)
							{
								continue;
							}

							needRedraw = wnd._needRedraw;
							wnd._needRedraw = false;

							// Accumulate animation time
							float frameTime = wnd._frameStopWatch.IsRunning ? (float)wnd._frameStopWatch.Elapsed.TotalSeconds : 0;
							// frameTime is the wall time since this view's last pass. In virtual
							// time mode it is not added, and SetVirtualTime supplies _frameTime
							// instead.
							wnd._frameStopWatch.Restart();
							if (!wnd._virtualTime)
							{
								wnd._frameTime += frameTime;
							}

							if (wnd._needUpdateWindow)
							{
								try
								{
									int hr = GfxInterop.Renderer_SetWindowSettings(viewRenderer, wnd._windowSettings);
									if (hr < 0)
									{
										Marshal.ThrowExceptionForHR(hr);
									}
								}
								catch (Exception ex)
								{
									ApplicationLogger.LogExceptionOnce("Failed to set view size", ex);
								}
								wnd._needUpdateWindow = false;
							}

							if (wnd._needUpdateStereoMode)
							{
								try
								{
									GfxInterop.Renderer_SetStereoMode(viewRenderer, wnd._stereoMode, wnd._stereoSettings);
									if (wnd._stereoMode == GraphicStereoMode.OpenVR)
									{
                                        OpenVrSession.CreateSession(wnd, _syncCtx, viewRenderer);
									}
									else if (RobotStudio.API.Internal.VrEnvironment.Session != null)
									{
										RobotStudio.API.Internal.VrInternal.EndSession();
									}
								}
								catch (Exception ex)
								{
									ApplicationLogger.LogExceptionOnce(ex.Message, ex, false);
								}
								wnd._needUpdateStereoMode = false;
								wnd._needRedraw = true;
							}

							if (wnd._flyParams != null)
							{
								// Ease-out sin(progress·π/2): at progress 0.5, ease ≈ 0.707.
								// Target and distance interpolate linearly, direction and up
								// spherically, and another pass is requested within 25 ms until
								// the flight ends.
								double progress = (DateTime.Now - wnd._flyParams.start).TotalSeconds / wnd._flyParams.duration;
								double ease = progress < 1.0 ? Math.Sin(progress * .5 * Math.PI) : 1;

								Vector3 lookAt = wnd._flyParams.from.lookAt * (1 - ease) + wnd._flyParams.to.lookAt * ease;
								Vector3 lookDir = (wnd._flyParams.from.lookDist * (1 - ease) + wnd._flyParams.to.lookDist * ease)
									* wnd._flyParams.from.lookDir.SphericalInterpolate(wnd._flyParams.to.lookDir, ease);
								wnd.InternalSetCamera(lookAt, lookAt - lookDir, wnd._flyParams.from.upVec.SphericalInterpolate(wnd._flyParams.to.upVec, ease));
								wnd._needUpdateCamera = true;

								if (ease < 1)
								{
									minWaitTime = Math.Min(minWaitTime, 25);
								}
								else
								{
									wnd._flyParams = null;
								}
							}

							// The gamepad is polled only for the active view, at least every 25 ms
							// while connected.
							if (wnd == _activeView && _xControllerConnected)
							{
								wnd.XInputUpdate(frameTime);
								minWaitTime = Math.Min(minWaitTime, 25);
							}

							if (wnd.FloorAutoSize)
							{
								wnd.AutoSizeFloor();
							}

							// Flagged state is uploaded after the flight, gamepad and floor steps,
							// so changes made by them in this pass go out now.
							if (wnd._needUpdateCamera)
							{
								GfxInterop.Renderer_SetCamera(viewRenderer, wnd._camera);
								wnd._needUpdateCamera = false;
								cameraChanged = true;
							}
							if (wnd._needUpdateSettings)
							{
								GfxInterop.Renderer_SetViewSettings(viewRenderer, wnd._settings);
								wnd._needUpdateSettings = false;
							}
							if (wnd._needUpdateLights)
							{
								GfxInterop.Renderer_SetLights(viewRenderer, wnd._lights.Length, wnd._lights);
								wnd._needUpdateLights = false;
							}
							if (wnd._needUpdateRubberband)
							{
								var r = wnd._rubberbandRect;
								GfxInterop.Renderer_SetRubberband(viewRenderer, r.Left, r.Top, r.Right, r.Bottom);
								wnd._needUpdateRubberband = false;
							}

							if (wnd._stereoMode == GraphicStereoMode.OculusVr)
							{
								// Spin Rift input state
								uint state = GfxInterop.ViewRenderer_OvrGetInputState(viewRenderer);
								// Any change in headset input state recenters the pose and posts
								// the handler to the captured context.
								if (state != wnd._lastOvrInputState)
								{
									wnd._lastOvrInputState = state;
									GfxInterop.ViewRenderer_OvrRecenterPose(viewRenderer);

									// Handle back button state change in main thread
									_syncCtx.Post(_ => wnd.HandleOvrInputStateChange(state), null);
								}
							}
						}

						// Render the scene
						bool visible = wnd.IsVisible();
						if (visible)
						{
							bool prevHighlight;
							// BeforeRedraw reports prevHighlight, which also triggers a redraw.
							// Dynamic is set when dynamic rendering is on or the camera moved;
							// Force when a redraw was requested.
							GfxInterop.Renderer_BeforeRedraw(viewRenderer, out prevHighlight);

							if (prevHighlight || needRedraw)
							{
								GfxRedrawFlags flags = GfxRedrawFlags.None;
								if (_renderDynamic || cameraChanged)
								{
									flags |= GfxRedrawFlags.Dynamic;
								}
								if (needRedraw)
								{
									flags |= GfxRedrawFlags.Force;
								}
								GfxInterop.Render(viewRenderer, flags, GfxRenderListType.Primary | GfxRenderListType.Secondary, wnd._frameTime);
								// The accumulated animation time is used up by this render.
								wnd._frameTime = 0;
								wnd._redrawCount++;
							}
						}

						lock (wnd._instanceLock)
						{
							if (cameraChanged && !_renderDynamic)
							{
								// Don't render continously in case of camera animation, since FPS would drop.
								// Animate using timer instead.
								minWaitTime = Math.Min(minWaitTime, 500);
								wnd._needRedraw = true;
							}

							// Get camera data
							GfxViewData newCameraData;
							// Camera data is read back on every pass, visible or not.
							GfxInterop.Renderer_GetViewData(viewRenderer, out newCameraData);
							wnd._cameraData = newCameraData;

							if (wnd._redrawTask != null)
							{
								// Releases a blocked Redraw; it is signalled after any pass, even
								// one that did not render.
								wnd._redrawTask.TrySetResult(null);
							}

							if (newCameraData.needRedraw && visible)
							{
								// The renderer can ask for another pass after redrawTime
								// milliseconds.
								minWaitTime = Math.Min(minWaitTime, (int)newCameraData.redrawTime);
							}

							// Do actions
							Action<bool>[] renderActions = wnd._renderActions.ToArray();
							// Actions are taken and cleared, then run with false while both locks
							// are held; the locks are reentrant, so actions that lock again still
							// run.
							wnd._renderActions.Clear();

                            if (wnd._stereoMode == GraphicStereoMode.OpenVR)
                            {
                                OpenVrSession m = RobotStudio.API.Internal.VrEnvironment.Session as OpenVrSession;
                                if (m != null)
                                {
                                    GfxInteropOpenVRTrackingData d;
                                    GfxInterop.ViewRenderer_OpenVRGetTrackingData(viewRenderer, out d);
                                    m.OnTrackingData(d);
                                }
                            }

							foreach (Action<bool> a in renderActions)
							{
								a(false);
							}
						}
					}
				}

				prevLoopTime = loopTime;
			}
		}

		/// <summary>
		/// Runs on the captured context. One state value cycles the headset view through the
		/// station's saved cameras by name and wraps around; when the current name is not found,
		/// the first camera is used.
		/// </summary>
		private void HandleOvrInputStateChange(uint state)
		{
			if (state == 0x100000)
			{
				// Move to next view point
				var activeStation = Station.ActiveStation;
				if (activeStation != null && activeStation.Cameras.Count > 0)
				{
					int curVP = -1;
					for (int vp = 0; vp < activeStation.Cameras.Count; vp++)
					{
						if (activeStation.Cameras[vp].Name == _curViewPointName)
						{
							curVP = vp;
							break;
						}
					}
					curVP++;
					if (curVP >= activeStation.Cameras.Count)
					{
						curVP = 0;
					}
					Camera cam = activeStation.Cameras[curVP];
					_curViewPointName = cam.Name;

					SyncCamera(cam, true, 0);
				}
			}
		}

		#endregion

		#region Public interface

		/// <summary>
		/// When block is set, the caller waits until the render thread completes a pass; a
		/// suspended view, or one without a renderer, gets no pass and does not wait. Calling it
		/// with block on the render thread itself would deadlock.
		/// </summary>
		public void Redraw(bool force, bool block)
		{
			lock (_instanceLock)
			{
				if (force)
				{
					_needRedraw = true;
				}

				// block is dropped when no pass can come, so the caller never waits on a task that
				// will not be signalled.
				block &= !_suspendRedraw && _viewRenderer != IntPtr.Zero;
				if (block)
				{
					_redrawTask = new TaskCompletionSource<object>();
				}
			}

			_renderEvent.Set();

			if (block)
			{
				_redrawTask.Task.Wait();
				_redrawTask = null;
			}
		}

		public static void RedrawIfNeeded()
		{
			// Wakes the render thread without marking anything, so only flagged work is done.
			_renderEvent.Set();
		}

		internal void OnMouseRectangle(Rectangle rect, Keys[] keys)
		{
			var evt = MouseRectangle;
			if (evt != null)
			{
				evt(this, new MouseRectangleEventArgs(rect, keys));
			}
		}

		internal void FireMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
		}

		#endregion

		#region IGfxView implementation

        public int ViewID
        {
            get { return _windowSettings.ViewId; }
        }

        public Control Control
        {
            get { return this; }
        }

        public void AddRenderList(IntPtr nativeRenderList)
        {
            _scene.AddRenderList(nativeRenderList);
        }

        public void RemoveRenderList(IntPtr nativeRenderList)
        {
            _scene.RemoveRenderList(nativeRenderList);
        }

        public Cursor DefaultCursor
        {
            // A null value falls back to the system default cursor.
            get { return _defaultCursor ?? Cursors.Default; }
            set
            {
                _defaultCursor = value ?? Cursors.Default;
                UpdateCursor();
            }
        }

        public Cursor TransientCursor
        {
            get { return _transientCursor; }
            set
            {
                _transientCursor = value;
                UpdateCursor();
            }
        }

        /// <summary>
        /// Priority: an enabled tracked button shows the default arrow, then the view state's
        /// cursor, then the transient cursor, then the default.
        /// </summary>
        private void UpdateCursor()
        {
            if (_trackButton != null && _trackButton.Enabled)
            {
                Cursor = Cursors.Default;
            }
            else if (_currentViewState != null && _currentViewState.Cursor != null)
            {
                Cursor = _currentViewState.Cursor;
            }
            else if (_transientCursor != null)
            {
                Cursor = _transientCursor;
            }
            else
            {
                Cursor = _defaultCursor;
            }
        }

        [ExcludeFromCodeCoverage]
        public Task<Bitmap> RenderToBitmap(object obj, int width, int height, ScreenshotOptions options, Vector3? lookAt, Vector3? lookFrom, Vector3? lookDir)
        {
            // Create scene
            IntPtr scene = IntPtr.Zero;
            // A shape gets a temporary scene built from it, a model a temporary scene with its
            // render list, and null the view's own scene; any other object throws.
            if (obj is IGfxShape)
            {
                scene = GfxInterop.Scene_Create();
                GfxInterop.RefCounted_AddRef(scene);
                GfxShapeModel model = new GfxShapeModel((IGfxShape)obj);
                GfxInterop.Scene_AddRenderList(scene, model.NativeRenderList);
                model.Dispose();
            }
            else if (obj is IApiGfxModel)
            {
                scene = GfxInterop.Scene_Create();
                GfxInterop.RefCounted_AddRef(scene);
                GfxInterop.Scene_AddRenderList(scene, ((IApiGfxModel)obj).NativeRenderList);
            }
            else if (obj != null)
            {
                throw new ArgumentException();
            }

            // Get camera position
            GfxCamera camera = _camera;
            // Explicit lookAt and lookFrom give a Z-up camera. Otherwise, an object is framed so
            // 0.4× its diameter spans half the smaller FOV along lookDir or the current view
            // direction. With no object, the view's camera is used.
            if (lookAt.HasValue && lookFrom.HasValue)
            {
                camera = new GfxCamera
                {
                    vLookAt = GfxVector3.FromPoint(lookAt.Value),
                    vLookFrom = GfxVector3.FromPoint(lookFrom.Value),
                    vUp = new GfxVector3(0, 0, 1),
                    projection = _camera.projection,
                    fFOV = _camera.fFOV
                };
            }
            else if (obj != null)
            {
                GfxBoundingBox bb;
                if (GfxInterop.Scene_GetBoundingBox(scene, out bb))
                {
                    BoundingBox box = bb.ToApi();
                    Vector3 center = box.Center();
                    double lookDist = 0.4 * box.Diameter() / Math.Tan(Math.PI / 360 * MathUtils.MinFovFromMaxFov(_camera.fFOV, width, height));
                    Vector3 dir = lookDir ?? (LookAt - LookFrom);
                    dir.Normalize();
                    camera = new GfxCamera
                    {
                        vLookAt = GfxVector3.FromPoint(center),
                        vLookFrom = GfxVector3.FromPoint(center - lookDist * dir),
                        vUp = new GfxVector3(0, 0, 1),
                        projection = _camera.projection,
                        fFOV = _camera.fFOV
                    };
                }
            }

            var task = RenderToBitmap(scene != IntPtr.Zero ? scene : _scene?.NativeScene ?? IntPtr.Zero, camera, width, height, options);
			if (scene != IntPtr.Zero)
			{
				// Actions run in queue order, so the temporary scene is released only after the
				// render action above has used it.
				AddRenderAction(_ => GfxInterop.RefCounted_Release(scene));
			}

			// Render scene
			return task;
        }

        [ExcludeFromCodeCoverage]
        private Task<Bitmap> RenderToBitmap(IntPtr scene, GfxCamera camera, int width, int height, ScreenshotOptions options)
        {
			// Do this from render thread, so that CPU is free to update when waiting.
			var tcs = new TaskCompletionSource<Bitmap>();

			// With no renderer the result is null, not a cancellation.
			if (_viewRenderer == IntPtr.Zero)
			{
				// Window closed, cancel
				tcs.TrySetResult(null);
				return tcs.Task;
			}

			AddRenderAction(cancelled =>
			{
				if (cancelled)
				{
					tcs.TrySetCanceled();
					return;
				}

				lock (_staticLock)
				{
					try
					{
						// The bitmap renderer is created on first use and reconfigured only when
						// size or sample count changes.
						if (_bitmapRenderer == IntPtr.Zero)
						{
							_bitmapRenderer = GfxInterop.CreateBitmapRenderer();
						}

						int numSamples = options.HasFlag(ScreenshotOptions.NoAntiAliasing) ? 1 : _windowSettings.MultiSampleCount;
						if (width != _bitmapWindowSettings.Width || height != _bitmapWindowSettings.Height || numSamples != _bitmapWindowSettings.MultiSampleCount)
						{
							_bitmapWindowSettings.Width = width;
							_bitmapWindowSettings.Height = height;
							_bitmapWindowSettings.MultiSampleCount = numSamples;

							int hr = GfxInterop.Renderer_SetWindowSettings(_bitmapRenderer, _bitmapWindowSettings);
							if (hr < 0)
							{
								Marshal.ThrowExceptionForHR(hr);
							}
						}
					}
					catch (Exception ex)
					{
						// On failure the renderer is deleted, its size reset so the next request
						// rebuilds it, and the result set to null.
						if (_bitmapRenderer != IntPtr.Zero)
						{
							GfxInterop.DeleteRenderer(_bitmapRenderer);
						}
						_bitmapRenderer = IntPtr.Zero;
						_bitmapWindowSettings.Width = _bitmapWindowSettings.Height = 0;
						ApplicationLogger.LogExceptionOnce("Failed to create bitmap renderer", ex);
						tcs.SetResult(null);
						return;
					}

					GfxInterop.BitmapRenderer_SetTransparent(_bitmapRenderer, options.HasFlag(ScreenshotOptions.TransparentBackground));

					// Get params for rendering
					lock (_instanceLock)
					{
						GfxInterop.Renderer_SetScene(_bitmapRenderer, scene);

						// A copy of the settings struct, so the options do not change the view's
						// own settings.
						GfxViewSettings settings = _settings;
						if (options.HasFlag(ScreenshotOptions.NoCaptions))
						{
							settings.ShowScreenSprites = false;
						}
						if (options.HasFlag(ScreenshotOptions.NoCoordinateSystem))
						{
							settings.ShowCoordSystem = false;
						}
						if (options.HasFlag(ScreenshotOptions.NoWorkObject))
						{
							settings.ShowFloor = settings.ShowUcsFrame = settings.ShowUcsGrid = false;
						}
						if (options.HasFlag(ScreenshotOptions.SimpleLighting))
						{
							settings.SimpleLighting = true;
						}
						else if (options.HasFlag(ScreenshotOptions.AdvancedLighting))
						{
							settings.SimpleLighting = false;
						}
						if (options.HasFlag(ScreenshotOptions.NoShadows))
						{
							settings.RenderShadows = false;
						}
						if (options.HasFlag(ScreenshotOptions.ColorKeying))
						{
							settings.ScreenSizeThreshold = 0;
						}
						GfxInterop.Renderer_SetViewSettings(_bitmapRenderer, settings);

						// Load lighting
						var lights = options.HasFlag(ScreenshotOptions.DefaultLighting) ? _defaultLights : _lights;
						GfxInterop.Renderer_SetLights(_bitmapRenderer, lights.Length, lights);

						GfxInterop.Renderer_SetCamera(_bitmapRenderer, camera);
					}

					GfxRedrawFlags flags = GfxRedrawFlags.Screenshot;
					if (options.HasFlag(ScreenshotOptions.NoMarkup))
					{
						flags |= GfxRedrawFlags.HideMarkups;
					}
					GfxRenderListType renderLists = GfxRenderListType.Primary;
					if (!options.HasFlag(ScreenshotOptions.NoDecorations))
					{
						renderLists |= GfxRenderListType.Secondary;
					}
					if (options.HasFlag(ScreenshotOptions.ColorKeying))
					{
						flags |= GfxRedrawFlags.ColorKeying;
					}
					GfxInterop.Render(_bitmapRenderer, flags, renderLists, 0);
					var bmp = new Bitmap(width, height);
					var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
					GfxInterop.Renderer_GetBitmapData(_bitmapRenderer, data.Scan0, data.Stride);
					bmp.UnlockBits(data);

					tcs.SetResult(bmp);

					// The scene is detached after the bitmap is read, so the shared renderer holds
					// no scene between requests.
					GfxInterop.Renderer_SetScene(_bitmapRenderer, IntPtr.Zero);
				}
			});
			return tcs.Task;
        }

		public System.Drawing.Point ProjectPointToScreen(Vector3 point)
		{
			lock (_instanceLock)
			{
				EnsureCameraData();
				var clipSpace = _cameraData.projectionTf.ToApi(false) * _cameraData.viewTf.ToApi(false);
				// The point is scaled ×1000 to native scale and taken through projection·view,
				// then device coordinates become pixels: x -1 → 0, +1 → Width, with y flipped.
				var v = new Vector3(clipSpace * new Vector4(point * 1000, 1), true);

				return new System.Drawing.Point((int)(.5 * (v.x + 1) * Width), (int)(.5 * (1 - v.y) * Height));
			}
		}

		public Matrix4 ViewTransform
		{
			get
			{
				lock (_instanceLock)
				{
					EnsureCameraData();
					return _cameraData.viewTf.ToApi(true);
				}
			}
		}

		/// <summary>
		/// Only windowless views compute camera data here, on a private renderer sized to the
		/// control; windowed views use what the render thread stored.
		/// </summary>
		private void EnsureCameraData()
		{
			if (Windowless)
			{
				if (_viewRenderer == IntPtr.Zero)
				{
					_viewRenderer = GfxInterop.CreateViewRenderer();
				}

				_windowSettings.Width = this.Width;
				_windowSettings.Height = this.Height;
				_windowSettings.hWnd = IntPtr.Zero;
				_windowSettings.MultiSampleCount = 1;
				_windowSettings.MultiSampleQuality = 0;

				GfxInterop.Renderer_SetWindowSettings(_viewRenderer, _windowSettings);
				GfxInterop.Renderer_SetCamera(_viewRenderer, _camera);
				GfxInterop.Renderer_CalcViewData(_viewRenderer);
				GfxInterop.Renderer_GetViewData(_viewRenderer, out _cameraData);
			}
		}

		public event MouseRectangleEventHandler MouseRectangle;

		public void AddSprite(IApiGfxSprite sprite)
		{
			GfxInterop.Scene_AddSprite(_scene.NativeScene, sprite.NativeSprite);
			_sprites.Add(sprite);
		}

		public void RemoveSprite(IApiGfxSprite sprite)
		{
			GfxInterop.Scene_RemoveSprite(_scene.NativeScene, sprite.NativeSprite);
			_sprites.Remove(sprite);
		}

		public event Action<IApiGfxButton> GfxButtonTrack;
		public event Action<IApiGfxButton> GfxButtonClick;

		private void FadeButtons(Point point)
		{
			// The timer keeps fading while UpdateButtons reports that a button is still changing.
			if (UpdateButtons(false, point))
			{
				_buttonTimer.Start();
			}
		}

		private void _buttonTimer_Tick(object sender, EventArgs e)
		{
			if (!UpdateButtons(false, PointToClient(MousePosition)))
			{
				_buttonTimer.Stop();
			}
		}

		[ExcludeFromCodeCoverage]
		private bool UpdateButtons(bool force, Point point)
		{
			bool forceRedraw = force;
			bool updateTimeStamp = false;

			var now = DateTime.Now;
			// The first step is 0.1; later ones are 0.0015 per millisecond of the elapsed time's
			// Milliseconds component, e.g. 100 ms → 0.15.
			float deltaTime = _lastButtonUpdate == DateTime.MinValue ? .1f : (now - _lastButtonUpdate).Milliseconds * .0015f;

			GfxButton newTrackButton = null;

			foreach (GfxButton b in _sprites.OfType<GfxButton>())
			{
				var rect = new Rectangle((int)(b.Rect.X * GfxService.ScreenScale), (int)(b.Rect.Y * GfxService.ScreenScale),
					(int)(b.Rect.Width * GfxService.ScreenScale), (int)(b.Rect.Height * GfxService.ScreenScale));

				// Alpha falls with distance from the pointer: 1 on the button, 0.2 at 160 px or
				// more and whenever the pointer is outside the view. Checked buttons stay at 1.
				float targetAlpha = ClientRectangle.Contains(point) ? Math.Max(.2f, 1 - MathUtils.PointRectDist(point, rect) / 200) : .2f;
				if (b.Checked)
				{
					targetAlpha = 1;
				}

				if (b.Alpha < targetAlpha)
				{
					b.Alpha = Math.Min(b.Alpha + deltaTime, targetAlpha);
					forceRedraw = true;
				}
				else if (b.Alpha > targetAlpha)
				{
					b.Alpha = Math.Max(b.Alpha - deltaTime, targetAlpha);
					forceRedraw = true;
				}

				if (b.Alpha != targetAlpha)
				{
					updateTimeStamp = true;
				}

				if (rect.Contains(point))
				{
					newTrackButton = b;
					b.Tracked = true;
				}
				else
				{
					b.Tracked = false;
				}
			}

			// A change of tracked button fires GfxButtonTrack and forces a redraw.
			if (newTrackButton != _trackButton)
			{
				var evt = GfxButtonTrack;
				if (evt != null)
				{
					evt(newTrackButton);
				}
				forceRedraw = true;
			}

			if (forceRedraw)
			{
				_trackButton = newTrackButton;
				// The pressed button follows the left mouse state at the time of the update.
				_trackButtonDown = MouseButtons == MouseButtons.Left ? newTrackButton : null;
				_needRedraw = true;
				_renderEvent.Set();
			}

			// Returns true while any button is still fading. A settled set clears the timestamp,
			// so the next fade starts with a step of 0.1.
			if (updateTimeStamp)
			{
				_lastButtonUpdate = now;
			}
			else
			{
				_lastButtonUpdate = DateTime.MinValue;
			}
			return updateTimeStamp;
		}

		protected override void OnEnter(EventArgs e)
		{
			base.OnEnter(e);
			_activeView = this;
		}

		#endregion

		#region Lights and Camera

		public LightCollection LightSource
		{
			get { return _apiLights; }
			set
			{
				UpdateApiSubscription(false);
				_apiLights = value;
				UpdateApiSubscription(true);

				UpdateLights();
			}
		}

		private void UpdateLights()
		{
			lock (_instanceLock)
			{
				if (_apiLights != null)
				{
					// Enabled API lights, shadow casters first, at most 8 of them.
					_lights = _apiLights
						.Where(l => l.Enabled)
						.OrderByDescending(l => l.CastShadows)
						.Take(8)
						.Select(l => new GfxLightData(l))
						.ToArray();
				}
				else
				{
					_lights = _defaultLights;
				}
				_needUpdateLights = true;
			}
			if (_viewRenderer != IntPtr.Zero)
			{
				_renderEvent.Set();
			}
		}

		public Camera Camera
		{
			get { return _apiCamera; }
			set
			{
				UpdateApiSubscription(false);
				_apiCamera = value;
				UpdateApiSubscription(true);

				// Sync camera
				if (_apiCamera != null)
				{
					// Copies the API camera into this view straight away.
					UpdateCamera(() => InternalApplyApiCamera(true));
				}
			}
		}

		// NOTE: This cannot be in API code because it requires richer events to sync camera to API without triggering flycam events.
		public void SyncCamera(Camera camera, bool updateView, float time)
		{
			// true drives this view from camera: FOV and projection change at once, position
			// through FlyTo. false writes this view's camera into camera, and the API events it
			// raises cannot reach back while _apiCamera is null.
			if (updateView)
			{
				_camera.fFOV = (float)camera.FieldOfView;
				_camera.projection = camera.Projection;
				FlyTo(camera.LookAt, camera.LookFrom, time, camera.UpDirection);
			}
			else
			{
				Camera apiCamera = _apiCamera;
				_apiCamera = null; // Prevent feedback loop
				camera.SetView(_camera.vLookAt.ToPoint(), _camera.vLookFrom.ToPoint(), _camera.vUp.ToDirection());
				camera.Projection = _camera.projection;
				camera.FieldOfView = _camera.fFOV;
				_apiCamera = apiCamera;
			}
		}

		private void UpdateApiSubscription(bool subscribe)
		{
			// Adds or removes the handler only while at least one API object is held; callers
			// remove it before changing a field and add it after.
			if (_apiLights != null || _apiCamera != null || _apiClipPlane != null)
			{
				if (subscribe)
				{
					GfxEvents.GfxEvent += GfxEvents_GfxEvent;
				}
				else
				{
                    GfxEvents.GfxEvent -= GfxEvents_GfxEvent;
                }
			}
		}

		private void GfxEvents_GfxEvent(IGfxObject obj, GfxChange change, object oldValue)
		{
			// Camera changes reapply the API camera, clip-plane changes copy the plane, and light
			// or root changes rebuild the light list.
			if (obj == _apiCamera && (change == GfxChange.PropertyValue || change == GfxChange.ChildAdded || change == GfxChange.ChildRemoved))
			{
				UpdateCamera(() => InternalApplyApiCamera(true));
			}
			else if (obj == _apiClipPlane && (change == GfxChange.PropertyValue || change == GfxChange.ChildAdded))
			{
				UpdateSetting(() => _settings.ClipPlane = new GfxVector4(_apiClipPlane.Plane));
			}
			else if (obj is Light && (change == GfxChange.Enabled || change == GfxChange.Transform || change == GfxChange.PropertyValue))
			{
				UpdateLights();
			}
			else if (obj is GraphicsRoot && change == GfxChange.PropertyValue)
			{
				// Default lighting changed
				UpdateLights();
			}
		}

		#endregion

		public void SimulateClick(MouseEventArgs e)
		{
			OnMouseDown(e);
			OnMouseUp(e);
		}

		/// <summary>
		/// Grows the floor to cover the scene's footprint within ±100 of the origin, with the edges
		/// rounded outward to grid lines; it is never shrunk here. E.g. min x -1.3 with GridSpaceX
		/// 1 becomes -2. This runs on the render thread under the view's lock.
		/// </summary>
		private void AutoSizeFloor()
		{
			if (_scene != null)
			{
				var floor = _settings.FloorSize.ToApi();
				var box = _scene.GetBoundingBox();
				if (box.IsValid())
				{
					var newFloorSize = floor + box.Intersect(new BoundingBox(new Vector3(-100, -100, 0), new Vector3(100, 100, 0)));
					if (newFloorSize != floor)
					{
						newFloorSize.min.x = GridSpaceX * Math.Floor(newFloorSize.min.x / GridSpaceX);
						newFloorSize.max.x = GridSpaceX * Math.Ceiling(newFloorSize.max.x / GridSpaceX);
						newFloorSize.min.y = GridSpaceY * Math.Floor(newFloorSize.min.y / GridSpaceY);
						newFloorSize.max.y = GridSpaceY * Math.Ceiling(newFloorSize.max.y / GridSpaceY);

						_settings.FloorSize = new GfxBoundingBox(newFloorSize);
						_needUpdateSettings = true;
					}
				}
			}
		}

		#region Animation and AVI

		public bool VirtualTime
		{
			set
			{
				lock (_instanceLock)
				{
					if (value != _virtualTime)
					{
						_virtualTime = value;
						// Switching mode sets the current time to MaxValue, so the first
						// SetVirtualTime adds nothing.
						_currentVirtualTime = float.MaxValue;
					}
				}
			}
		}

		public void SetVirtualTime(float time)
		{
			lock (_instanceLock)
			{
				if (!_virtualTime)
					return;

				// When new time < current virtual time, start a new sweep
				if (time > _currentVirtualTime)
				{
					_frameTime += (time - _currentVirtualTime);
				}
				_currentVirtualTime = time;
			}
		}

		private bool IsVisible()
		{
			return Win32.IsWindowVisible(_windowSettings.hWnd);
		}

		#endregion

		/// <summary>
		/// Number of passes that rendered this view since the last call.
		/// </summary>
		public int GetAndResetRedrawCount()
		{
			int r = _redrawCount;
			_redrawCount = 0;
			return r;
		}
	}
}
