/*
 * Plain data holders for drawing a path procedure. Each path keeps its move instructions and event
 * frames. Each move instruction keeps its zones, work object and matrix, target point, optional
 * start and circle-center points, speed text, motion type, line segments and events. SegmentData
 * pairs a brush number with a vertex list.
 */
using System;
using System.Collections.Generic;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    class PathData
    {
        public RsPathProcedure path;
        public List<MoveInstructionData> moveInstructions = new List<MoveInstructionData>();
        public List<GfxFrameShapeData> eventFrames = new List<GfxFrameShapeData>();
    }

    class MoveInstructionData
    {
        public RsMoveInstruction moveInstruction;
        public double fromZone;
        public double programmedZone;
        public double effectiveZone;
        public RsWorkObject wobj;
        public ABB.Robotics.Math.Matrix4 wobjMat;
        public Nullable<ABB.Robotics.Math.Vector3> fromPoint;
        public Nullable<ABB.Robotics.Math.Vector3> cirCenter;
        public ABB.Robotics.Math.Vector3 toPoint;
        public string speed;
        public MotionType motionType;
        public List<SegmentData> segments = new List<SegmentData>();
        public List<EventData> events = new List<EventData>();
    }

    class SegmentData
    {
        public int brushNumber;
        public List<ABB.Robotics.Math.Vector3> vertices = new List<Vector3>();
    }

}
