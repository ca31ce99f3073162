/*
 * Handles touchpad teleporting in VR. While a touchpad is held, UpdateTeleport redraws a ballistic
 * arc from the controller to the floor on each frame, along with a target marker; on release,
 * EndTeleport moves the view so the headset lands over the target. The right controller takes
 * precedence when both touchpads are pressed. A non-null _teleport marks an arc in progress, and
 * _stopwatch times it so that a target becomes valid only after the debounce period and inside the
 * station bounds.
 */
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace RobotStudio.Services.Graphics
{
    public class VrTeleporter
    {
        TempGfxGroup _teleport;
        Vector3 _teleportTarget;
        Station _station;
        IApiGfxView _view;
        Stopwatch _stopwatch;
        const double _debounceMilliSeconds = 250.0;

        public VrTeleporter(Station station, IApiGfxView view)
        {
            _station = station;
            _view = view;
        }

        public void Update(VrSession session)
        {
            if (session.RightController.TouchPadPressed)
            {
                UpdateTeleport(session.RightController.Transform, session.Headset.Transform);
            }
            else if (session.LeftController.TouchPadPressed)
            {
                UpdateTeleport(session.LeftController.Transform, session.Headset.Transform);
            }
            else
            {
                EndTeleport(session.Headset.Transform);
            }
        }

        void UpdateTeleport(Matrix4 mat, Matrix4 headTf)
        {
            if (_teleport == null)
            {
                _teleport = new TempGfxGroup();
                _stopwatch = Stopwatch.StartNew();
            }
            else
            {
                _teleport.Clear();
            }

            // The arc is cast along the controller's negative Z axis; when it yields no points,
            // the controller already sits at or below the stop height, and the group just cleared
            // is dropped.
            var parabola = ComputeTeleportParabola(mat.Translation, -mat.GetAxisVector(Axis.Z));
            if (parabola.Count == 0)
            {
                _teleport = null;
                return;
            }

            _teleportTarget = parabola.Last();
            _teleportTarget.z = 0;
            var valid = IsValidTeleportTarget();
            var color = valid ? Color.Yellow : Color.FromArgb(130, 80, 80);

            // draw parabola
            _teleport.Add(_station.TemporaryGraphics.DrawLineStrip(parabola, 2, color));
            // draw circle at parabola end
            _teleport.Add(_station.TemporaryGraphics.DrawCircle(new Matrix4(
                new Vector3(_teleportTarget.x, _teleportTarget.y, 5e-3)), 0.25, 1, color));
            // draw large circle (or cross) to represent teleport radius
            var view = headTf.GetAxisVector(Axis.X);
            view -= (view.Dot(Vector3.ZVector) * Vector3.ZVector);
            view.Normalize();
            var up = view.Cross(Vector3.ZVector);
            up.Normalize();
            if (valid)
            {
                _teleport.Add(_station.TemporaryGraphics.DrawSurfaceCircle(new Matrix4(
                    new Vector3(_teleportTarget.x, _teleportTarget.y, 5e-3)), 0.25,
                    Color.FromArgb(120, color)));
            }
            else
            {
                // view and up are orthonormal, so scaling both by sqrt(0.5) * 0.25 makes each
                // cross arm reach 0.25 from the centre, matching the circle radius.
                var d = System.Math.Sqrt(0.5) * 0.25;
                view *= d;
                up *= d;
                _teleport.Add(_station.TemporaryGraphics.DrawLine(_teleportTarget + view + up,
                    _teleportTarget - view - up, 1, color));
                _teleport.Add(_station.TemporaryGraphics.DrawLine(_teleportTarget - view + up,
                    _teleportTarget + view - up, 1, color));
            }
        }

        bool IsValidTeleportTarget()
        {
            // A target is rejected during the first 250 ms of holding the touchpad, and after that
            // whenever it lies outside the station bounding box enlarged with Expand(2).
            if (_stopwatch.ElapsedMilliseconds < _debounceMilliSeconds)
                return false;

            var bb = StationsHelper.StationBoundingBox(Station.ActiveStation);
            bb = bb.Expand(2);
            return bb.Contains(_teleportTarget);
        }

        List<Vector3> ComputeTeleportParabola(Vector3 start, Vector3 dir)
        {
            double teleportTargetHeight = 0.05;
            Vector3 teleportGravity = new Vector3(0, 0, -0.0001);

            var v = new List<Vector3>();
            var p = start;
            var d = dir * 0.03;
            // The path steps 0.03 along dir, with the z velocity lowered by 0.0001 at each step,
            // until z falls to 0.05 or below; the last stored point is the final one still above
            // that height.
            while (p.z > teleportTargetHeight)
            {
                v.Add(p);
                p += d;
                d += teleportGravity;
            };
            return v;
        }

        void EndTeleport(Matrix4 headTf)
        {
            if (_teleport == null)
                return;

            // cleanup
            _teleport.Clear();
            _teleport = null;

            // actual teleport
            if (IsValidTeleportTarget())
            {
                // LookFrom is shifted by the offset from the headset to the target, then flattened
                // to z = 0, while the previous look direction is kept.
                Vector3 deltaPos = _teleportTarget - headTf.Translation;
                Vector3 currentLocation = _view.LookFrom;
                Vector3 newLocation = currentLocation + deltaPos;
                newLocation.z = 0;
                Vector3 viewDir = _view.LookAt - currentLocation;

                _view.LookFrom = newLocation;
                _view.LookAt = newLocation + viewDir;
            }

            _stopwatch.Stop();
            _stopwatch = null;
        }
    }
}
