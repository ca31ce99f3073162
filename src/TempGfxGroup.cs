/*
 * Collects temporary graphics so they can be removed together; Clear deletes each one and empties
 * the list, leaving the group ready for reuse.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.Services.Graphics
{
    public class TempGfxGroup
    {
        List<TemporaryGraphic> _items = new List<TemporaryGraphic>();

        public void Add(TemporaryGraphic g)
        {
            _items.Add(g);
        }

        public void Clear()
        {
            foreach (var g in _items)
                g.Delete();
            _items.Clear();
        }
    }
}
