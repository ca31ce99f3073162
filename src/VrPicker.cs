using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using System.Collections.Generic;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// Picks or tracks the part at the right controller's pointer, once per frame.
    /// </summary>
    public class VrPicker
    {
        /// <summary>
        /// True if mechanisms should be picked, false if only putting headsets on tables
        /// </summary>
        public bool PickMechanisms { get; set; }

        /// <summary>
        /// Most recently picked part
        /// </summary>
        public Part PickedPart { get; private set; }

        /// <summary>
        /// Most recently tracked part
        /// </summary>
        public Part TrackedPart { get; private set; }

        /// <summary>
        /// Call once per frame. A part picked on the first frame of a trigger press stays picked
        /// until the trigger is released. While nothing is picked, TrackedPart follows whatever
        /// part is in range.
        /// </summary>
        public void Update(VrSession session)
        {
            if (session.RightController.TriggerPressed)
            {
                // Sense only when nothing is picked yet, so holding the trigger keeps the first
                // part instead of switching to whichever part the pointer passes over.
                if (PickedPart == null)
                {
                    // part picked in this frame (if any)
                    PickedPart = SensePart(session);
                }
            }
            else
            {
                if (PickedPart != null) // clear the currently picked part if Trigger is released
                    PickedPart = null;

                // update part currently within detection range (if any)
                SensePart(session);
            }

            if (PickedPart != null) // If picking a part, make sure trigger is still pressed
                {
                if (!session.RightController.TriggerPressed)
                    PickedPart = null;
            }
            else // Else start tracking currently sensed part
            {
                Part prevTracked = TrackedPart;
                TrackedPart = SensePart(session);

                // If a part starts tracking, send a haptic feedback
                if (TrackedPart != null && TrackedPart != prevTracked)
                    session.RightController.HapticFeedback(1);
            }
        }
        
        /// <summary>
        /// Walks the station breadth-first, so shallower components are tested before deeper ones.
        /// Returns the first detectable part whose volume meets the pick box, or null.
        /// </summary>
        private Part SensePart(VrSession session)
        {
            Matrix4 ptrT = ((VrTrackedDevice)session.RightController).Transform;
            bool findFirst = true;

            Station station = Station.ActiveStation;
            
            Queue<ProjectObject> queue = new Queue<ProjectObject>();
            queue.Enqueue(station);
            while (queue.Count > 0)
            {
                ProjectObject obj = queue.Dequeue();

                // check if item inside pick box
                if (obj is GraphicComponent)
                {
                    // An undetectable component is skipped together with its whole subtree,
                    // because the child enqueue below is never reached.
                    if (!((GraphicComponent)obj).Detectable)
                        continue;

                    if (obj is Part)
                    {
                        Part part = (Part)obj;

                        // The box spans the pointer position ±0.01 on each axis, so each side is
                        // 0.02 long.
                        const double halfBoxSize = 0.01; // 2 cm cube
                        Vector3 boxp0 = OpenVrSession.RelativePointerPosition;
                        Vector3 sizeOffset = new Vector3(halfBoxSize, halfBoxSize, halfBoxSize);
                        BoundingBox pickBox = new BoundingBox(boxp0 - sizeOffset, boxp0 + sizeOffset);

                        IntersectionType inters = part.IntersectVolume(pickBox, ptrT);
                        // With findFirst set, any overlap counts. Otherwise the intersection must
                        // be Inside.
                        if (findFirst ? inters != IntersectionType.None : inters == IntersectionType.Inside)
                        {
                            // do not track/pick parts that are children of mechanisms if we're doing auto pick
                            Mechanism mechanism = part.GetInternalParentOfType<Mechanism>();
                            // The first hit decides the result. If its mechanism membership does
                            // not match PickMechanisms, null is returned and no further parts are
                            // searched.
                            if ((mechanism != null) != PickMechanisms)
                                return null;

                            return part;
                        }
                    }
                }

                // if this object has children queue them
                if (obj is IHasGraphicComponents)
                {
                    IHasGraphicComponents gfxComp = (IHasGraphicComponents)obj;
                    foreach (var c in gfxComp.GraphicComponents)
                    {
                        queue.Enqueue(c);
                    }
                }
            }
            
            return null;
        }
    }
}
