/*
 * Holds one reference to a native scene, into which render lists are added or removed by their
 * native handles. It reports the scene's bounding box converted from the native type. The
 * reference taken in the constructor is released by Dispose, which then zeroes the handle.
 */
using System;
using ABB.Robotics.Math;
using RobotStudio;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    class GfxScene : IDisposable
    {
        IntPtr _scene;

        public GfxScene()
        {
            _scene = GfxInterop.Scene_Create();
            GfxInterop.RefCounted_AddRef(_scene);
        }

        public void Dispose()
        {
            GfxInterop.RefCounted_Release(_scene);
            _scene = IntPtr.Zero;
        }

        public void AddRenderList(IntPtr renderList)
        {
            GfxInterop.Scene_AddRenderList(_scene, renderList);
        }

        public void RemoveRenderList(IntPtr renderList)
        {
            GfxInterop.Scene_RemoveRenderList(_scene, renderList);
        }

        public IntPtr NativeScene { get { return _scene; } }

        public BoundingBox GetBoundingBox()
        {
            GfxBoundingBox box;
            GfxInterop.Scene_GetBoundingBox(_scene, out box);
            return box.ToApi();
        }
    }
}
