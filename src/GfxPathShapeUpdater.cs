/*
 * Builds a native graphics shape that draws a robot path procedure. CreateShape first calls
 * PreparePathData, which walks the path's instructions in order. It queues SetBrush actions for
 * the next move, resolves each move's target into path coordinates and builds vertex lists for
 * straight lines and sampled arcs. CalculateZones then trims corners and inserts blended curves,
 * and ApplyEvents splits segments where brush event planes are crossed. CreateShape turns every
 * segment into unmanaged segment data with colour, width, dashes, arrows, zone spheres and speed
 * labels, then adds the event frames. A static speed-to-colour map is shared by all shapes until
 * the active project changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{

    internal class GfxPathShapeUpdater
    {

        /// <summary>
        /// Sets up the speed palette and colour map once, and subscribes to project changes so the
        /// map can be reset.
        /// </summary>
        static GfxPathShapeUpdater()
        {
            _speedColors = new Dictionary<string, Color>();

            // Fifteen colours handed out to distinct speed strings in order of first appearance;
            // the sixteenth distinct speed wraps back to the first colour.
            _palette = new[]
            {
                Color.FromArgb(255, 255, 109),
                Color.FromArgb(182, 219, 255),
                Color.FromArgb(255, 182, 119),
                Color.FromArgb( 36, 255,  36),
                Color.FromArgb(109, 182, 255),
                Color.FromArgb(255, 109, 182),
                Color.FromArgb(219, 209,   0),
                Color.FromArgb(182, 109, 255),
                Color.FromArgb(  0, 146, 146),
                Color.FromArgb(146,  73,   9),
                Color.FromArgb(  0, 109, 219),
                Color.FromArgb(  0,  73,  73),
                Color.FromArgb(146,   0,   0),
                Color.FromArgb( 73,   0, 146),
                Color.FromArgb(  0,   0,   0),
            };

            // The handler is attached once here, so speed colours restart from the first palette
            // entry for each newly active project.
            Project.ActiveProjectChanged += Project_ActiveProjectChanged;
        }

        static void Project_ActiveProjectChanged(object sender, EventArgs e)
        {
            // Only the speed assignments are dropped; the palette itself stays unchanged.
            _speedColors.Clear();
        }

        public static IGfxShape CreateShape(RsPathProcedure path)
        {
            // Prepare movement and brush data           
            var data = PreparePathData(path);

            // Create a path shape to hold all path data
            var pathData = new GfxPathShapeData();
            if (path.ShowName)
                pathData.label = path.Name;

            // The native shape is created first; segments and event frames are appended to this
            // handle, and it is wrapped in a GfxShape at the end.
            var pathShape = GfxInterop.Shape_CreatePathShape(pathData);

            foreach (var mid in data.moveInstructions)
            {
                // Only instructions whose name starts with "Paint" may take a brush colour from
                // the controller.
                bool paint = mid.moveInstruction.Name.StartsWith("Paint");
                for (int j = 0; j < mid.segments.Count; j++)
                {
                    var segment = mid.segments[j];
                    // A segment needs at least two vertices to form a line; a move with no known
                    // start point has an empty first segment and is skipped here.
                    if (segment.vertices.Count < 2)
                        continue;

                    Color segmentColor;
                    // Brush-coloured paint segments get one unit thicker than the instruction's
                    // own thickness, and a speed label adds one more, so a painted segment that
                    // also shows a speed ends up two units thicker.
                    float segmentThickness = (float)mid.moveInstruction.Thickness;

                    // When no brush colour is found, the out value is replaced by the
                    // instruction's own colour in the else branch.
                    if (paint && GetBrushColor(data, segment.brushNumber, out segmentColor))
                        segmentThickness++;
                    else
                        segmentColor = mid.moveInstruction.Color;

                    var segmentData = new GfxSegmentData();
                    segmentData.gfxId = mid.moveInstruction.Gfx.GfxId;
                    segmentData.numVertices = segment.vertices.Count;
                    // Room for three floats (x, y, z) per vertex; the block is released right
                    // after Shape_AddPathSegment.
                    segmentData.pVertices = Marshal.AllocHGlobal(segmentData.numVertices * 3 * sizeof(float));

                    // Total polyline length in path units (metres), before the times-1000 scaling
                    // applied when the vertices are copied.
                    double moveLen = 0;
                    for (int i = 1; i < segment.vertices.Count; i++)
                        moveLen += (segment.vertices[i] - segment.vertices[i - 1]).Length();

                    // Example: a 0.2 m segment gives an arrow distance of 100.02, slightly more
                    // than half of its scaled length of 200.
                    segmentData.arrowDist = (float) (moveLen*500.1);
                    segmentData.arrowSize = 10;

                    // Dash length for joint moves is at least 100 but never more than moveLen ×
                    // 210.5. For 0.2 m, max(100, 8.42) is 100 and min(100, 42.1) gives 42.1. For 2
                    // m the result is 100, and for 5 m it is 210.5. Other motion types are drawn
                    // solid.
                    if (mid.motionType == MotionType.Joint)
                        segmentData.dashLength = (float)Math.Min(Math.Max(100, moveLen * 42.1), moveLen * 210.5);
                    else
                        segmentData.dashLength = 0;

                    // The zone sphere is attached only to the first segment of a move, so later
                    // brush-split segments do not repeat it.
                    if (path.ZoneVisualization != ZoneVisualization.None && mid.programmedZone > 0 && j == 0)
                    {
                        Color c;
                        // Example with a programmed zone of 0.05: effective 0.05 gives white,
                        // effective 0.02 (below half) gives red, and effective 0.03 gives purple.
                        if (mid.effectiveZone == mid.programmedZone)
                            c = Color.White;
                        else if (mid.effectiveZone < (mid.programmedZone * 0.5))
                            c = Color.Red;
                        else
                            c = Color.Purple;

                        var h = new GfxSimpleShapeHelper();
                        // The sphere is centred on the move's target and sized by the programmed
                        // or the effective zone, depending on the path's visualisation mode.
                        h.AddSphere(24, mid.toPoint, path.ZoneVisualization == ZoneVisualization.Programmed ? mid.programmedZone : mid.effectiveZone);
                        // Alpha 92 makes the sphere semi-transparent so the path stays visible
                        // through it.
                        segmentData.pZone = h.CreateTriangleShape(new Material(Color.FromArgb(92, c)), MeshFlags.None, PickResultType.RsPathProcedureFromGfxId, false);
                    }

                    if (path.ShowSpeeds)
                    {
                        if (!String.IsNullOrEmpty(mid.speed))
                        {
                            segmentData.label = mid.speed;
                            // Count is at least 2 here, so idx is at least 1. Example: 2 vertices
                            // give idx 1 and the label sits midway between vertices 0 and 1; 5
                            // vertices give idx 2, between vertices 1 and 2.
                            int idx = (segment.vertices.Count / 2);
                            segmentData.labelPos = GfxVector3.FromPoint((segment.vertices[idx - 1] + segment.vertices[idx]) * 0.5);

                            // A speed label overrides both the brush and the instruction colour.
                            // The same speed string always gets the same colour until the project
                            // changes.
                            if (!_speedColors.TryGetValue(mid.speed, out segmentColor))
                            {
                                segmentColor = _palette[_speedColors.Count % _palette.Length];
                                _speedColors.Add(mid.speed, segmentColor);
                            }

                            segmentThickness++;
                        }
                    }

                    segmentData.lineWidth = segmentThickness;
                    segmentData.color = new GfxColor(segmentColor);

                    // Vertices are flattened to x, y, z floats scaled by 1000, the inverse of the
                    // mm-to-m conversions used when the data is gathered.
                    Marshal.Copy(
                        segment.vertices
                        .SelectMany(v => new[] { (float)(v.x * 1000), (float)(v.y * 1000), (float)(v.z * 1000), })
                        .ToArray(),
                        0, segmentData.pVertices, segmentData.numVertices * 3);

                    GfxInterop.Shape_AddPathSegment(pathShape, segmentData);
                    Marshal.FreeHGlobal(segmentData.pVertices);
                }
            }
            // Event frames are added only after all segments, and in the order they were created
            // during ApplyEvents.
            foreach (var frame in data.eventFrames)
                GfxInterop.Shape_AddPathFrame(pathShape, frame);

            return new GfxShape(pathShape);
        }

        /// <summary>
        /// Segment data describes a set of linear positions traversed by the robot TCP
        /// </summary>
        private class SegmentData
        {
            /// <summary>
            /// Points in path space, in the order the TCP passes them; consecutive points are
            /// joined by straight lines.
            /// </summary>
            public List<Vector3> vertices = new List<Vector3>();
            /// <summary>
            /// Brush active along this segment; CreateShape uses it to look up a paint colour.
            /// </summary>
            public int brushNumber;
        }

        /// <summary>
        /// MoveInstruction data describes the positions related to a MoveInstruction and
        /// the calculated information related to rounding zones.
        /// SEgments will hold data for after this instruction has passed, such as the color
        /// of the segment depending on brush events.
        /// </summary>
        private class MoveInstructionData
        {
            /// <summary>
            /// Starts with one segment; ApplyEvents appends more when a brush event plane splits
            /// the motion.
            /// </summary>
            public List<SegmentData> segments = new List<SegmentData>();
            /// <summary>
            /// Previous move's target, or null for the first move or after a move whose position
            /// could not be resolved; with null, no line is drawn into this target.
            /// </summary>
            public Vector3? fromPoint;
            /// <summary>
            /// Programmed zone of the previous move, used to decide whether an event lies in the
            /// corner zone at the start of this move.
            /// </summary>
            public double fromZone;
            public Vector3 toPoint;
            /// <summary>
            /// Zone radius in metres (the declared size divided by 1000).
            /// </summary>
            public double programmedZone;
            /// <summary>
            /// Programmed zone limited by CalculateZones to half the distance to each neighbouring
            /// target.
            /// </summary>
            public double effectiveZone;
            public string speed;
            /// <summary>
            /// Pending brush events for this move; set only when the move's description uses
            /// brushes, otherwise null.
            /// </summary>
            public List<EventData> events;
            public RsWorkObject wobj;
            /// <summary>
            /// Maps workobject coordinates into path space; ApplyEvents inverts it to test event
            /// planes.
            /// </summary>
            public Matrix4 wobjMat;
            public MotionType motionType;
            /// <summary>
            /// Set only for arcs that were sampled in steps, so zone blending can follow the arc
            /// instead of a straight line.
            /// </summary>
            public Vector3? cirCenter;

            public RsMoveInstruction moveInstruction;
        }

        /// <summary>
        /// PathData holds all the information related to a path and how it should be drawn.
        /// </summary>
        private class PathData
        {
            /// <summary>
            /// Kept in program order; CalculateZones reads each entry's previous and next
            /// neighbour.
            /// </summary>
            public List<MoveInstructionData> moveInstructions = new List<MoveInstructionData>();
            public List<GfxFrameShapeData> eventFrames = new List<GfxFrameShapeData>();
            public RsPathProcedure path;

        }

        /// <summary>
        /// Looks up the controller above the path and returns its indicator colour for the brush
        /// number; returns false with Color.Empty when there is no controller or no colour for that
        /// brush.
        /// </summary>
        private static bool GetBrushColor(PathData data, int brush, out Color clr)
        {
            var ctrl = data.path.GetInternalParentOfType<RsIrc5Controller>(false);
            if (ctrl != null && ctrl.BrushIndicatorColors.Contains(brush))
            {
                clr = ctrl.BrushIndicatorColors[brush];
                return true;
            }

            clr = Color.Empty;
            return false;
        }

        /// <summary>
        /// Calculate the effective zone for moves in the path.
        /// </summary>
        private static void CalculateZones(PathData data)
        {
            // Runs before ApplyEvents, so each move still has exactly one segment and segments[0]
            // holds all its vertices.
            for (int i = 0; i < data.moveInstructions.Count; ++i)
            {
                var movInfo = data.moveInstructions[i];
                movInfo.effectiveZone = movInfo.programmedZone;
                var last = i > 0 ? data.moveInstructions[i - 1] : null;
                var next = i < data.moveInstructions.Count - 1 ? data.moveInstructions[i + 1] : null;

                if (last != null)
                {
                    // Limiting to half the distance keeps the zones of two neighbouring targets
                    // from overlapping. Example: a programmed zone of 0.05 with a previous target
                    // 0.06 away and a next target 0.2 away gives min(0.05, 0.03, 0.1) = 0.03.
                    double moveLen = movInfo.toPoint.Distance(last.toPoint) * 0.5;
                    if (moveLen < movInfo.effectiveZone)
                        movInfo.effectiveZone = moveLen;
                }

                if (next != null)
                {
                    double moveLen = movInfo.toPoint.Distance(next.toPoint) * 0.5;
                    if (moveLen < movInfo.effectiveZone)
                        movInfo.effectiveZone = moveLen;
                }

                // Are both this and next instructions linear or circular?
                if (movInfo.effectiveZone > 0 &&
                    (movInfo.motionType == MotionType.Linear || movInfo.motionType == MotionType.Circular) && next != null &&
                    (next.motionType == MotionType.Linear || next.motionType == MotionType.Circular))
                {
                    // The corner lies between the end of this move's segment and the start of the
                    // next move's segment, which begins at this move's target.
                    var curSeg = movInfo.segments[0];
                    var nextSeg = next.segments[0];

                    if (curSeg.vertices.Count < 2 || nextSeg.vertices.Count < 2)
                        continue;

                    Vector3? startPoint = null;
                    Vector3? endPoint = null;
                    int idx = 1;
                    int endIdx = curSeg.vertices.Count;
                    var lastPoint = curSeg.vertices[0];
                    double distToLast = movInfo.toPoint.Distance(lastPoint);

                    // Walks toward the corner until a vertex falls inside the zone radius, or the
                    // last vertex is reached.
                    for (; idx < endIdx; ++idx)
                    {
                        var curPoint = curSeg.vertices[idx];
                        var distToCur = movInfo.toPoint.Distance(curPoint);
                        if (distToCur < movInfo.effectiveZone || idx == endIdx - 1)
                        {
                            endPoint = curPoint - lastPoint;

                            // Interpolates linearly in distance to find where the path enters the
                            // zone. Example: lastPoint 0.1 from the corner, curPoint 0 from it,
                            // zone 0.03: factor (0.03 − 0.1) / (0 − 0.1) = 0.7, i.e. 70% of the
                            // way along.
                            startPoint = lastPoint + endPoint * (movInfo.effectiveZone - distToLast) / (distToCur - distToLast);

                            // Drops the vertices beyond the entry point and replaces curPoint with
                            // it, so the segment now ends on the zone boundary.
                            curSeg.vertices.RemoveRange(idx + 1, endIdx - idx - 1);
                            curSeg.vertices[idx] = startPoint.Value;
                            endPoint.Value.Normalize();
                            break;
                        }
                        lastPoint = curPoint;
                        distToLast = distToCur;
                    }
                    Vector3? nextPoint = null;
                    Vector3? startOfNext = null;
                    idx = 1;
                    endIdx = nextSeg.vertices.Count;
                    lastPoint = nextSeg.vertices[0];
                    distToLast = movInfo.toPoint.Distance(lastPoint);

                    // Walks the next segment outward from the corner until a vertex lies outside
                    // the zone radius, or the last vertex is reached.
                    for (; idx < endIdx; ++idx)
                    {
                        var curPoint = nextSeg.vertices[idx];
                        var distToCur = movInfo.toPoint.Distance(curPoint);
                        if (distToCur > movInfo.effectiveZone || idx == endIdx - 1)
                        {
                            startOfNext = curPoint - lastPoint;

                            // Same linear interpolation in the leaving direction. Example: from
                            // distance 0 to 0.2 with zone 0.03, the factor is 0.15.
                            nextPoint = lastPoint + startOfNext * (movInfo.effectiveZone - distToLast) / (distToCur - distToLast);

                            // Removes the vertices inside the zone and moves the first vertex to
                            // the exit point, so the next segment starts on the zone boundary.
                            nextSeg.vertices.RemoveRange(1, idx - 1);
                            nextSeg.vertices[0] = nextPoint.Value;
                            startOfNext.Value.Normalize();
                            break;
                        }
                        lastPoint = curPoint;
                        distToLast = distToCur;
                    }

                    // Blending is done only when both an entry point and an exit point were found.
                    if (startPoint == null || nextPoint == null)
                        continue;

                    AddZoneToSegment(curSeg.vertices, nextSeg.vertices, startPoint.Value, nextPoint.Value,
                        movInfo.toPoint, movInfo.cirCenter, next.cirCenter);
                }
            }
        }

        /// <summary>
        /// Builds the curve that replaces the corner between startPoint (on the incoming path) and
        /// endPoint (on the outgoing path). Each curve point is cornerPoint plus a weighted offset
        /// toward each side. The first half is appended to curSeg; the second half goes in front of
        /// nextSeg.
        /// </summary>
        private static void AddZoneToSegment(List<Vector3> curSeg, List<Vector3> nextSeg, Vector3 startPoint,
            Vector3 endPoint, Vector3 cornerPoint, Vector3? startCirCenter, Vector3? endCirCenter)
        {
            // Number of divisions used to calculate curve
            const int divs = 20;
            // With linLikeness 0, circR and circL reduce to t²/4 and (2 − t)²/4, which is a
            // quadratic Bézier with the corner as control point. Larger values blend in the
            // sine-based term.
            const double linLikeness = 0.5;
            // circR runs from 1 at t = 2 to 0 at t = 0, and circL the other way round. At t = 1
            // both equal about 0.216, so the curve midpoint is cornerPoint + 0.216 × (startOffset
            // + endOffset).
            Func<double, double> circR = (t) => t * t / 4 + linLikeness * ((-(2 / Math.PI) * Math.Sin(Math.PI / 2 * t) + t) / 2 - t * t / 4);
            Func<double, double> circL = (t) => (2 - t) * (2 - t) / 4 + linLikeness * ((2 - t - (2 / Math.PI) * Math.Sin(Math.PI / 2 * t)) / 2 - (2 - t) * (2 - t) / 4);
            Func<double,Vector3> posFromStart, posFromEnd;
            

            // Start from start, end from end. We only need to describe the part of the curve that is between these points.
            if (startCirCenter == null)
            {
                var v = startPoint - cornerPoint;
                // Straight approach: the offset grows linearly from the corner toward startPoint,
                // reaching it at t = 1.
                posFromStart = t => t * v;
            }
            else
            {
                var v1 = cornerPoint - startCirCenter.Value;
                var v2 = startPoint - startCirCenter.Value;
                var angle = v1.Angle(v2);
                var normal = v1.Cross(v2);
                normal.Normalize();

                // Arc approach: rotates the centre-to-corner radius by a fraction of the angle
                // toward startPoint, so the offset follows the circle.
                posFromStart = t => (v1.Rotate(normal, t * angle) - v1);
            }
            if (endCirCenter == null)
            {
                var v = endPoint - cornerPoint;
                posFromEnd = t => t * v;
            }
            else
            {
                var v1 = cornerPoint - endCirCenter.Value;
                var v2 = endPoint - endCirCenter.Value;
                var angle = v1.Angle(v2);
                var normal = v1.Cross(v2);
                normal.Normalize();
                
                posFromEnd = t => (v1.Rotate(normal, t * angle) - v1);

            }

            int idx = 0;
            int endIdx = divs / 2;

            // 'start'-part of corner zone is added to cur segment
            // 'end'-part of corner zone is added in reverse order to next segment
            
            for (int i = 1; i < divs; i++)
            {
                // x runs from 1.9 down to 0.1 in steps of 0.1. The endpoints x = 2 and x = 0 would
                // reproduce startPoint and endPoint, which the segments already hold.
                double x = 2 - 2 * i / (double)divs;
                var curvePoint = posFromStart(circR(x)) + posFromEnd(circL(x)) + cornerPoint;

                // Points 1 to 10 are appended to curSeg after its cut point; point 10 is also the
                // first point placed in nextSeg, so the two halves meet.
                if (i <= endIdx)
                    curSeg.Add(curvePoint);

                // Inserting at an increasing index keeps points 10 to 19 in travel order, ahead of
                // the exit point already at the front of nextSeg.
                if (i >= endIdx)
                    nextSeg.Insert(idx++, curvePoint);
            }
        }

        private static void ApplyEvents(PathData data)
        {
            // The brush number carries over from one move to the next until an event changes it.
            int brushNum = 0;

            foreach (var movInfo in data.moveInstructions)
            {
                if (movInfo.events == null)
                    continue;

                // Get current brush number - not per segment
                foreach (var ev in movInfo.events.Where(e => e.axis == Axis.None).ToArray())
                {
                    brushNum = ev.brushNum;
                    ev.instruction.TrigValidity = TrigValidity.None;
                    movInfo.events.Remove(ev);
                    if (movInfo.fromPoint != null)
                        CreateEventFrame(data, ev, movInfo.fromPoint.Value, movInfo.toPoint - movInfo.fromPoint.Value, null, null);
                }
                // This is still the single segment of the move, so the brush applies from the
                // move's start until the first positional event splits it.
                var seg = movInfo.segments[0];
                seg.brushNumber = brushNum;
                if (movInfo.events.Count == 0 || movInfo.fromPoint == null || seg.vertices.Count < 1)
                    continue;

                // The inverse maps path-space points into workobject coordinates, where the event
                // planes are defined.
                var invWobjMat = movInfo.wobjMat;
                invWobjMat.InvertRigid();

                var pStart = invWobjMat.MultiplyPoint(movInfo.fromPoint.Value);
                var pEnd = invWobjMat.MultiplyPoint(movInfo.toPoint);
                var lastPoint = invWobjMat.MultiplyPoint(seg.vertices[0]);

                // Continues past the last vertex while events remain. Each of those extra
                // iterations removes one event, so the loop always ends.
                for (int i = 1; i < seg.vertices.Count || movInfo.events.Count > 0; ++i)
                {
                    var isLastPoint = i >= seg.vertices.Count;

                    bool cornerZone = false;
                    EventData closestEvent = null;
                    var closestIntersect = Vector3.ZeroVector;

                    if (isLastPoint)
                    {
                        // Events not crossed by any vertex pair are tested against the straight
                        // line from start to end. They are kept only if the crossing is within 10 mm
                        // of either end; otherwise they are discarded without a frame.
                        movInfo.events[0].plane.Intersect(pStart, pEnd, out closestIntersect);

                        // The 0.01 tolerance is in metres.
                        if ((pStart - closestIntersect).Length() < 0.01 || (pEnd - closestIntersect).Length() < 0.01)
                            closestEvent = movInfo.events[0];
                        else
                            movInfo.events.RemoveAt(0);
                    }
                    else
                    {
                        // For each vertex pair, only the crossing with the smallest distance is
                        // taken. The pair is tested again after a split, so several events
                        // crossing one pair are handled one at a time.
                        double dist = double.MaxValue;
                        var curPoint = invWobjMat.MultiplyPoint(seg.vertices[i]);
                        foreach (var ev in movInfo.events)
                        {
                            double d;
                            Vector3 intersect;
                            if (ev.plane.Intersect(lastPoint, curPoint, out intersect, out d))
                            {
                                if (closestEvent == null || d < dist)
                                {
                                    closestEvent = ev;
                                    closestIntersect = intersect;
                                    dist = d;
                                }
                            }
                        }
                        lastPoint = curPoint;
                    }
                    if (closestEvent != null)
                    {
                        movInfo.events.Remove(closestEvent);
                        // The intersection is mapped back to path space to split the segment and
                        // to test the zones.
                        var intersectPoint = movInfo.wobjMat.MultiplyPoint(closestIntersect);
                        var dataPoint = intersectPoint;

                        // For linear moves, the frame is placed where the plane cuts the straight
                        // start-to-end line rather than the possibly blended vertices.
                        if (movInfo.motionType == MotionType.Linear)
                        {
                            closestEvent.plane.Intersect(pStart, pEnd, out dataPoint);
                            dataPoint = movInfo.wobjMat.MultiplyPoint(dataPoint);
                        }

                        // An event counts as in a corner zone when it lies within the previous
                        // move's zone around the start point, or within this move's zone around
                        // the target.
                        if ((intersectPoint - movInfo.fromPoint.Value).Length() < movInfo.fromZone)
                            cornerZone = true;

                        if ((intersectPoint - movInfo.toPoint).Length() < movInfo.programmedZone)
                            cornerZone = true;

                        // The flags are set before CreateEventFrame, which chooses the frame
                        // colour from them.
                        if (isLastPoint)
                            closestEvent.instruction.TrigValidity |= TrigValidity.OccursOnMoveTo;
                        else
                            closestEvent.instruction.TrigValidity &= ~TrigValidity.OccursOnMoveTo;

                        if (cornerZone)
                            closestEvent.instruction.TrigValidity |= TrigValidity.OccursOnCorner;
                        else
                            closestEvent.instruction.TrigValidity &= ~TrigValidity.OccursOnCorner;

                        // The frame edges lie in the event plane: an X plane uses Y and Z, a Y
                        // plane uses X and Z, and a Z plane uses X and Y, rotated into path space.
                        var d1 = movInfo.wobjMat.MultiplyVector(closestEvent.axis == Axis.AxisX ? Vector3.YVector : Vector3.XVector);
                        var d2 = movInfo.wobjMat.MultiplyVector(closestEvent.axis == Axis.AxisZ ? Vector3.YVector : Vector3.ZVector);

                        CreateEventFrame(data, closestEvent, dataPoint, movInfo.toPoint - movInfo.fromPoint.Value, d1, d2);

                        // Splits the segment at the crossing. Example: vertices [A, B, C] crossed
                        // between A and B (i = 1) become [A, P] and a new [P, B, C] carrying the
                        // event's brush.
                        if (!isLastPoint)
                        {
                            brushNum = closestEvent.brushNum;
                            var newSeg = new SegmentData { brushNumber = brushNum };
                            newSeg.vertices.Add(intersectPoint);
                            newSeg.vertices.AddRange(seg.vertices.Skip(i));
                            movInfo.segments.Add(newSeg);
                            seg.vertices.RemoveRange(i, seg.vertices.Count - i);
                            seg.vertices.Add(intersectPoint);
                            seg = newSeg;
                            lastPoint = closestIntersect;
                            // i becomes 1 after the loop increment, so the new segment is scanned
                            // again from the crossing point onward.
                            i = 0;
                        }

                        // Start and end coordinates of the move along the event's axis, in
                        // workobject coordinates; only positional events reach here, so the final
                        // branch is the Z axis.
                        double start = closestEvent.axis == Axis.AxisX ? pStart.x : closestEvent.axis == Axis.AxisY ? pStart.y : pStart.z;
                        double end = closestEvent.axis == Axis.AxisX ? pEnd.x : closestEvent.axis == Axis.AxisY ? pEnd.y : pEnd.z;

                        // The range passed spans the event position and both move ends along that
                        // axis.
                        GfxHelper.SetFreehandRef(closestEvent.instruction, movInfo.wobj.Gfx.GlobalMatrix, Math.Min(closestEvent.posArg, Math.Min(start, end)), Math.Max(closestEvent.posArg, Math.Max(start, end)));
                    }
                }
            }
        }

        /// <summary>
        /// Adds a square frame at pos, FrameSize wide, coloured by the trigger flags, and moves the
        /// instruction's graphic there.
        /// </summary>
        private static void CreateEventFrame(PathData data, EventData ev, Vector3 pos, Vector3 dir, Vector3? d1, Vector3? d2)
        {
            dir.Normalize();
            // Without explicit plane directions, the frame lies perpendicular to the motion,
            // spanned by normal and cross.
            var normal = dir.Normal();
            var cross = dir.Cross(normal);
            var instr = ev.instruction;

            var triggState = instr.TrigValidity;
            // Red when the event only matched at the move's end, yellow for corner or
            // in-move-but-not-on-goal events, white otherwise.
            var frameColor = triggState.HasFlag(TrigValidity.OccursOnMoveTo) ? Color.Red : triggState.HasFlag(TrigValidity.OccursOnCorner) || triggState.HasFlag(TrigValidity.InMoveToButNotOnGoal) ? Color.Yellow : Color.White;

            var frameData = new GfxFrameShapeData();
            frameData.gfxId = instr.Gfx.GfxId;
            frameData.type = GfxFrameType.Rectangle;
            frameData.lineWidth = 2;
            frameData.label = ev.brushNum.ToString();
            frameData.labelSize = 14;

            double s = 0.5 * instr.FrameSize;
            Vector3 dim1 = (d1 ?? normal) * s;
            Vector3 dim2 = (d2 ?? cross) * s;

            // Corners p0 to p3 go around the square; p4 marks its centre.
            frameData.p0 = GfxVector3.FromPoint(pos + dim1 + dim2);
            frameData.p1 = GfxVector3.FromPoint(pos + dim1 - dim2);
            frameData.p2 = GfxVector3.FromPoint(pos - dim1 - dim2);
            frameData.p3 = GfxVector3.FromPoint(pos - dim1 + dim2);
            frameData.p4 = GfxVector3.FromPoint(pos);
            
            frameData.c0 = frameData.c1 = frameData.c2 = frameData.c3 = new GfxColor(frameColor);

            data.eventFrames.Add(frameData);

            // For positional events, the event axis column takes the motion direction and the
            // other two columns take the remaining frame axes in cyclic order; non-positional
            // events get a translation only.
            var matrix = ev.axis != Axis.None
                ? new Matrix4(
                    ev.axis == Axis.AxisX ? dir : ev.axis == Axis.AxisY ? cross : normal,
                    ev.axis == Axis.AxisY ? dir : ev.axis == Axis.AxisZ ? cross : normal,
                    ev.axis == Axis.AxisZ ? dir : ev.axis == Axis.AxisX ? cross : normal, pos)
                : new Matrix4(pos);

            instr.SetGfxTransform(matrix);
        }
        
        /// <summary>
        /// Preparations, robot target milestones, event locations and colors.
        /// </summary>
        private static PathData PreparePathData(RsPathProcedure path)
        {
            // Path module ModelData matrix
            var modelDataMat = Matrix4.Identity;
            
            // Used to resolve each move's target, zone and speed declarations from the path's
            // module.
            var parentTask = path.Parent as RsTask;

            // The inverse path matrix turns global positions of attached objects into path
            // coordinates.
            var invPathMat = path.Gfx.GlobalMatrix;
            invPathMat.InvertRigid();
            // PathData holds all information about the steps in the program
            var data = new PathData { path = path };

            // List of actions to bind to the next / previous move instruction
            var events = new List<EventData>();

            // Target of the last resolved move; it becomes the start point of the next move's
            // line.
            Vector3? lastPoint = null;
            double lastZone = 0;
            // modelDataMat is recomputed only when the workobject changes, so moves that share one
            // workobject reuse the same matrix.
            RsWorkObject currentWObj = null;

            // Go through each instruction in instruction list, gather move data and let events modify only if it is a Path
            foreach (var node in path.Instructions)
            {
                var name = node.Name;
                var moveInstruction = node as RsMoveInstruction;

                if (moveInstruction == null)
                {
                    // SetBrush actions are queued for the next move instruction; other non-move
                    // instructions are ignored.
                    if (name == "SetBrush")
                    {
                        AddPendingPathEvent(events, node);
                    }
                    continue;
                }

                var moveDesc = node.GetInstructionDescription() as RsMoveInstructionDescription;


                // Extract reference positions
                RsRobTarget toRef;
                RsDataDeclaration circPos, circPos2;
                RsWorkObject toWObj;
                RsJointTarget toJoint;
                double zoneSize;
                string speedString;

                // When the declarations cannot be resolved, the chain is broken: the next move
                // gets no start point and no start zone.
                if (!parentTask.GetGeometricDeclarations(path.ModuleName, moveInstruction, out circPos, out circPos2, out toRef, out toWObj, out toJoint, out zoneSize, out speedString))
                {
                    lastPoint = null;
                    lastZone = 0;
                    continue;
                }
                
                var nodeInfo = new MoveInstructionData();
                nodeInfo.moveInstruction = moveInstruction;
                nodeInfo.fromZone = lastZone;
                // The zone size from GetGeometricDeclarations is scaled by 1/1000 to get the
                // programmed zone.
                nodeInfo.programmedZone = zoneSize / 1000;
                nodeInfo.speed = speedString;
                nodeInfo.fromPoint = lastPoint;
                nodeInfo.wobj = toWObj;
                if (moveDesc != null)
                    nodeInfo.motionType = moveDesc.MotionType;

                // Events reach a move only if its description uses brushes. The pending list is
                // replaced below either way, so events before a non-brush move are dropped.
                if (moveDesc != null && moveDesc.UseBrush)
                    nodeInfo.events = events;

                // Move to a new set of events for next Move Instruction 
                events = new List<EventData>();

                // The move is added to the list before its position is known, so entries skipped
                // below stay in the list with an empty segment.
                data.moveInstructions.Add(nodeInfo);
                
                var curSeg = new SegmentData();
                nodeInfo.segments.Add(curSeg);

                IGfxObject refGfx;
                if (toWObj != null && toWObj != currentWObj)
                {
                    GfxUpdater.AddDependency(path, toWObj);
                    if (toWObj.Gfx.IsAttached())
                    {
                        // For an attached workobject, the matrix is made relative to the path;
                        // otherwise its local matrix is used.
                        modelDataMat = invPathMat * toWObj.Gfx.GlobalMatrix;
                        GfxUpdater.AddDependency(path, toWObj.Gfx.SpatialParent);
                    }
                    else
                        modelDataMat = toWObj.Gfx.Matrix;
                    currentWObj = toWObj;
                }
                if (toJoint != null)
                {
                    // Joint targets are positioned from their own graphic, without the workobject
                    // matrix.
                    refGfx = toJoint;
                    if (refGfx.Gfx.IsAttached())
                    {
                        nodeInfo.toPoint = (invPathMat * refGfx.Gfx.GlobalMatrix).Translation;
                        GfxUpdater.AddDependency(path, refGfx.Gfx.SpatialParent);
                    }
                    else
                        nodeInfo.toPoint = refGfx.Gfx.Matrix.Translation;
                }
                else if (toRef != null)
                {
                    // A robtarget without a workobject cannot be placed; the next move then starts
                    // without a line into it.
                    if (toWObj == null)
                    {
                        lastPoint = null;
                        continue;
                    }

                    refGfx = toRef;
                    nodeInfo.toPoint = (modelDataMat * refGfx.Gfx.Matrix).Translation;
                }
                else
                    continue;

                GfxUpdater.AddDependency(path, refGfx);
                // Stored for ApplyEvents, to move between path and workobject coordinates.
                nodeInfo.wobjMat = modelDataMat;

                // Make MoveLInformation from lastPoint to nodeInfo.toPoint and add it to list of segments
                if (lastPoint != null)
                {
                    curSeg.vertices.Add(lastPoint.Value);
                    // A single circle point is added as a plain vertex between start and target.
                    if (circPos != null)
                    {
                        refGfx = (IGfxObject)circPos;
                        GfxUpdater.AddDependency(path, refGfx);
                        Vector3 cirPoint;

                        // JointTarget is in robot space, rest is in path space
                        if (circPos.DataType == "jointtarget")
                        {
                            if (refGfx.Gfx.IsAttached())
                            {
                                cirPoint = (invPathMat*refGfx.Gfx.GlobalMatrix).Translation;
                                GfxUpdater.AddDependency(path, refGfx.Gfx.SpatialParent);
                            }
                            else
                                cirPoint = refGfx.Gfx.Matrix.Translation;
                        }
                        else
                            cirPoint = (modelDataMat * refGfx.Gfx.Matrix).Translation;

                        curSeg.vertices.Add(cirPoint);
                    }
                    if (circPos2 != null)
                    {
                        refGfx = (IGfxObject)circPos2;
                        GfxUpdater.AddDependency(path, refGfx);
                        var refMatrix = refGfx.Gfx.Matrix;
                        Vector3 midPoint = (modelDataMat * refMatrix).Translation;
                        Vector3 center, normal;
                        double radius;
                        // Fits a circle through start, mid point and target, giving radius, centre
                        // and plane normal.
                        if (MathFunctions.ThreePointCircle(lastPoint.Value, midPoint, nodeInfo.toPoint, out radius, out center,
                            out normal))
                        {
                            var v1 = (lastPoint.Value - center);
                            v1.Normalize();
                            var v2 = nodeInfo.toPoint - center;
                            v2.Normalize();
                            double dot = v1.Dot(v2);
                            // Clamping guards Acos against rounding just outside −1 to 1, which
                            // would give NaN.
                            if (dot > 1) dot = 1;
                            if (dot < -1) dot = -1;
                            double angle = Math.Acos(dot);
                            // When the turn opposes the fitted normal, the arc goes the long way,
                            // 2π minus the short angle.
                            if (normal.Dot(v1.Cross(v2)) < 0)
                                angle = 2 * Math.PI - angle;

                            // Tiny arcs (radius up to 5 mm) of at most half a turn are drawn
                            // through the mid point only.
                            if (radius <= 0.005 && angle <= Math.PI && angle >= -Math.PI)
                            {
                                curSeg.vertices.Add(midPoint);
                            }
                            else if (angle != 0)
                            {
                                nodeInfo.cirCenter = center;
                                // The arc is sampled every 2 degrees. Example: 91° gives cnt 45,
                                // reaching 90°, and the target appended afterwards closes the last
                                // degree.
                                double stepAngle = 2 * Math.PI / 180;
                                if (angle < 0) stepAngle = -stepAngle;
                                int cnt = (int) (angle / stepAngle);
                                // Starts as a translation at the start point, which each step
                                // rotates about the centre along the normal.
                                var m = new Matrix4(lastPoint.Value);
                                for (int i = 0; i < cnt; ++i)
                                {
                                    m.Rotate(center, normal, stepAngle);
                                    curSeg.vertices.Add(m.Translation);
                                }
                            }
                        }
                    }
                    // Every drawn segment ends exactly on the move's target.
                    curSeg.vertices.Add(nodeInfo.toPoint);
                }
                lastPoint = nodeInfo.toPoint;
                // The programmed zone is carried forward as the next move's start zone.
                lastZone = nodeInfo.programmedZone;
            }
            
            // Calculate zone sizes based on robot target distances
            CalculateZones(data);
            // Runs after CalculateZones, so event crossings are found on the final blended
            // vertices, and the zone step still sees one segment per move.
            ApplyEvents(data);

            return data;
        }

        /// <summary>
        /// Add an action instruction (XCmd, SetBrush etc) that will be triggered along a path, with events
        /// relative to the path robot targets.
        /// </summary>
        private static void AddPendingPathEvent(List<EventData> events, RsInstruction instruction)
        {
            // Only action instructions become events; anything else is skipped.
            var action = instruction as RsActionInstruction;
            if (action == null)
                return;

            var eventData = new EventData { axis = Axis.None, instruction = action};
            var args = action.GetArgumentList();
            // Only enabled arguments count. A failed parse leaves the field at 0, and if several
            // of X, Y and Z are given, the last one sets the axis.
            foreach (var arg in args.RoutineArguments)
            {
                if (!arg.Enabled)
                    continue;

                switch (arg.Name)
                {
                    case "BrushNumber": Int32.TryParse(arg.Value, out eventData.brushNum); break;
                    case "X":     eventData.axis = Axis.AxisX;     Double.TryParse(arg.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out eventData.posArg); break;
                    case "Y":     eventData.axis = Axis.AxisY;     Double.TryParse(arg.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out eventData.posArg); break;
                    case "Z":     eventData.axis = Axis.AxisZ;     Double.TryParse(arg.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out eventData.posArg); break;
                }
                
            }
            
            eventData.posArg *= 0.001; // From mm to m
            // A positional event gets a plane perpendicular to its axis, built from the negated
            // axis vector and the position in metres.
            if (eventData.axis != Axis.None)
                eventData.plane = new Plane(-new Vector3(eventData.axis), eventData.posArg);

            // Hidden actions switch to brush 0.
            if (!action.Visible)
                eventData.brushNum = 0;

            events.Add(eventData);

            // Resets the instruction's freehand reference; ApplyEvents sets the real range if the
            // event is crossed.
            action.SetFreehandRef(Matrix4.Identity, 0, 0);
        }

        

        #region Members

        /// <summary>
        /// Shared by all shapes; indexed by the number of speeds already assigned, wrapping around.
        /// </summary>
        private static Color[] _palette;
        /// <summary>
        /// Speed string to assigned colour, so the same speed looks the same on every path until
        /// the project changes.
        /// </summary>
        private static Dictionary<string, Color> _speedColors;

        #endregion
    }

    // Data related to actions such as DrawBrush
    internal class EventData
    {
        /// <summary>
        /// None means the event is not positional and applies at the start of its move.
        /// </summary>
        public Axis axis;
        /// <summary>
        /// Position along the axis; in millimetres when parsed, then converted to metres.
        /// </summary>
        public double posArg;
        /// <summary>
        /// Set only for positional events; ApplyEvents intersects it with the path in workobject
        /// coordinates.
        /// </summary>
        public Plane plane;
        public RsActionInstruction instruction;
        /// <summary>
        /// Brush that becomes active from the event onward; 0 for hidden actions.
        /// </summary>
        public int brushNum;
    }

}
