/*
 * Drives an OpenVR session. Tracking data arrives on a background thread in OnTrackingData, which
 * pushes controller shape and haptic output to the native renderer under _lock. It then posts each
 * frame to the UI synchronization context, where UpdateTrackingData feeds headset and controller
 * state to the teleporter and the active input mode. The first tracking call also hands the
 * controllers' temporary-graphics render lists to the renderer and posts Configure, which draws
 * the pointer on the right controller. A pending counter caps how many posted frames can queue up.
 */
using ABB.Robotics.Math;
using System;
using System.Threading;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using System.Drawing;
using System.Linq;
using Matrix4 = ABB.Robotics.Math.Matrix4;
using Vector3 = ABB.Robotics.Math.Vector3;

namespace RobotStudio.Services.Graphics
{
    public class OpenVrSession : VrSession
    {
        Station _station;
        SynchronizationContext _syncCtx;
        IntPtr _pRenderer;

        /// <summary>
        /// UpdateControllerShape sets this and the next OnTrackingData consumes it, both under
        /// _lock.
        /// </summary>
        bool _updateControllerShape;
        IntPtr _controllerShape;
        GfxMatrix4 _controllerMatrix;
        int _counter;

        object _lock = new object();
        bool _init = true;
        /// <summary>
        /// Counts frames posted to the UI thread but not yet processed; it is read on the tracking
        /// thread and decremented on the UI thread.
        /// </summary>
        volatile int _pending;

        VrTeleporter _teleporter;

        TempGfxGroup _pointerGfx;
        public static Vector3 RelativePointerPosition { get; private set; }
        public static Vector3 RelativePointerDirection { get; }
        static readonly Vector3 _tipBasePosition;
        /// <summary>
        /// The pointer ray runs from the tip base to the pointer tip, both in right-controller
        /// coordinates; their difference (0, -24e-3, -20e-3) has length about 31.2e-3 and is
        /// normalized here.
        /// </summary>
        static OpenVrSession()
        {
            _tipBasePosition = new Vector3(0, -66e-3, -35e-3);
            RelativePointerPosition = new Vector3(0, -90e-3, -55e-3);
            RelativePointerDirection = (RelativePointerPosition - _tipBasePosition).Normalized();
        }


        OpenVrSession(GraphicView view, SynchronizationContext syncCtx, IntPtr pRenderer)
        {
            _station = Station.ActiveStation;
            _syncCtx = syncCtx;
            _pRenderer = pRenderer;
            _teleporter = new VrTeleporter(_station, view);
        }

        /// <summary>
        /// Create the VR session. Must be called from the UI thread.
        /// </summary>
        internal static void CreateSession(GraphicView view, SynchronizationContext syncCtx, IntPtr pRenderer)
        {
            var session = new OpenVrSession(view, syncCtx, pRenderer);

            // Posting defers StartSession until the UI thread handles the message, after
            // CreateSession has returned.
            session._syncCtx.Post((_) =>
            {
                VrInternal.StartSession(session);
            }, null);
        }

        void Configure()
        {
            CreatePointer();
        }

        void CreatePointer()
        {
            _pointerGfx = new TempGfxGroup();

            // Ball at the tip
            _pointerGfx.Add(RightController.TemporaryGraphics.DrawSphere(RelativePointerPosition,
                3e-3, Color.FromArgb(200, 200, 30)));

            // Cone for the pointer "ray"
            var dir = RelativePointerPosition - _tipBasePosition;
            var length = dir.Length();
            dir.Normalize();

            Vector3 cDir, cUp;
            Matrix4 mat;
            Vector3 globalUp = Vector3.YVector;
            // The cone frame uses dir as its Z axis, with X and Y made orthogonal through the
            // global Y axis; the cone starts at the tip base and its length equals the tip
            // distance, so it ends at the ball.
            cDir = globalUp.Cross(dir);
            cDir.Normalize();
            cUp = dir.Cross(cDir);
            mat = new Matrix4(cDir, cUp, dir, _tipBasePosition);

            _pointerGfx.Add(RightController.TemporaryGraphics.DrawCone(mat, 7e-3,
                length, Color.FromArgb(22, 22, 22)));
        }

        public void UpdateControllerShape(IntPtr shape, Matrix4 mat)
        {
            lock (_lock)
            {
                // A zero shape keeps the previous shape but still replaces the matrix and requests
                // a resend.
                if (shape != IntPtr.Zero)
                {
                    _controllerShape = shape;
                }
                _controllerMatrix = new GfxMatrix4(mat, true);
                _updateControllerShape = true;
            }
        }

        internal void OnTrackingData(GfxInteropOpenVRTrackingData data)
        {
            // This callback is called on a background thread.
            lock (_lock)
            {
                if (_updateControllerShape && _controllerShape != IntPtr.Zero)
                {
                    GfxInterop.ViewRenderer_OpenVRSetControllerShape(_pRenderer,
                        0, _controllerShape, _controllerMatrix);
                    _updateControllerShape = false;
                }

                // haptic feedback
                var leftHaptic = VrInternal.GetAndClearHapticFeedback(LeftController);
                var rightHaptic = VrInternal.GetAndClearHapticFeedback(RightController);
                if (leftHaptic > 0 || rightHaptic != 0)
                {
                    GfxInterop.ViewRenderer_OpenVRHapticFeedback(_pRenderer, leftHaptic, rightHaptic);
                }
            }

            // _counter alternates 1, 0, 1, 0, so while the headset reports idle only every second
            // call is forwarded; the first call always continues because _init is still true.
            _counter++;
            if (_counter > 1)
                _counter = 0;

            if (data.Idle && !_init && _counter != 0)
            {
                return; // nothing to update
            }

            if (_init)
            {
                // This runs once, on the first tracking call: the native renderer gets both
                // controllers' render lists, and Configure is posted so that its temporary
                // graphics are created on the UI thread.
                var tpLeft = VrInternal.GetTempGfxModel(LeftController.TemporaryGraphics);
                var tpRight = VrInternal.GetTempGfxModel(RightController.TemporaryGraphics);
                GfxInterop.ViewRenderer_OpenVRSetControllerRenderLists(_pRenderer,
                    tpLeft.NativeRenderList, tpRight.NativeRenderList);

                _init = false;
                _syncCtx.Post((_) =>
                {
                    Configure();
                }, null);
            }

            // With four or more frames already queued, this frame is dropped. The increment
            // happens before posting and the decrement in finally, so an update that throws still
            // releases its slot.
            if (_pending > 3)
                return; // we're falling behind, skip this frame and use the data from the next one
            Interlocked.Increment(ref _pending);
            _syncCtx.Post((_) =>
            {
                try
                {
                    UpdateTrackingData(data);
                }
                catch (Exception ex)
                {
                    ABB.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogExceptionOnce(ex, true);
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            }, null);
        }

        void UpdateTrackingData(GfxInteropOpenVRTrackingData data)
        {
            VrInternal.UpdateHeadsetData(Headset, data.HeadTransform.ToApi(true));
            var cl = data.LeftController;
            VrInternal.UpdateControllerData(LeftController, cl.Transform.ToApi(true),
                cl.Available, cl.TriggerPressed, cl.TouchPadPressed, cl.TouchPadTouched, cl.TouchPadPosition.ToApi());
            var cr = data.RightController;
            VrInternal.UpdateControllerData(RightController, cr.Transform.ToApi(true),
                cr.Available, cr.TriggerPressed, cr.TouchPadPressed, cr.TouchPadTouched, cr.TouchPadPosition.ToApi());

            _teleporter.Update(this);

            // The user interface service gets first claim on input; the active input mode updates
            // only when that service is absent or its Update does not return true.
            if (VrInternal.UserInterfaceService?.Update() != true)
            {
                ActiveInputMode?.Update(this);
            }
        }

        protected override void OnInputModeChanged()
        {
        }
    }
}
