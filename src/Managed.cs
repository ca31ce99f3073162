using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using Microsoft.Win32;
using RobotStudio.API.Internal;
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Windows7.Multitouch.Manipulation;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// This interface is implemented by the host application to receive events
    /// from the graphics renderer.
    /// </summary>
    [Guid("5FFE3BDF-EC9F-49D8-BC4D-FB11EA2C5660")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGfxHost
    {
        /// <summary>
        /// This method is called by the renderer to report errors, i.e.
        /// when a graphics object could not be created.
        /// </summary>
        void OnError([In, MarshalAs(UnmanagedType.BStr)] string msg, LogMessageSeverity severity);
    }

    /// <summary>
    /// This interface is implemented by the host application to receive progress
    /// events from the graphics renderer.
    /// </summary>
    [Guid("A39B73CF-16BD-47C5-BAE6-A42771D5788C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGfxProgress
    {
        void OnProgress([In] double dProgress);
    }

    /// <summary>
    /// This interface is a simplified stream interface that is used to
    /// read/write drawings form disk or memory.
    /// </summary>
    [Guid("D89BA4FF-3C31-4CFE-97F6-D5D830C03B65")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGfxStream
    {
        /// <summary>
        /// Read transfers at most cb bytes to pv and reports the actual count in pcbRead.
        /// </summary>
        void Read([In] IntPtr pv, [In] uint cb, out uint pcbRead);
        void Write([In] IntPtr pv, [In] uint cb, out uint pcbWritten);
    }

    /// <summary>
    /// Values are single bits and may be combined.
    /// </summary>
    [Flags]
    internal enum GfxRedrawFlags
    {
        None = 0x00,
        Dynamic = 0x01, // do not update picking data.
        Force = 0x02, // force update, even if window is not visible.
        HideArrows = 0x04, // do not show dynamic arrows.
        HideMarkups = 0x08, // do not show dynamic markups.
        NoRenderStates = 0x10, // do not draw render states.
        NoOverlays = 0x20, // do not draw overlays.
        ColorKeying = 0x40, // draw overlay segments as color intens against background.
        /// <summary>
        /// Screenshot combines three flags and leaves markups and color keying untouched.
        /// </summary>
        Screenshot = HideArrows | NoRenderStates | NoOverlays,
    }

    /// <summary>
    /// Field order and types must match the native struct exactly. DeviceDesc is an inline buffer
    /// of 128 UTF-16 characters, and longer text is truncated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct GfxDeviceCaps
    {
        public GfxFeatureLevel FeatureLevel;
        public bool Warp;
        public uint MaxMultiSampleCount;
        public bool OvrAvailable;
        public uint MaxTextureSize;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceDesc;
    }

    /// <summary>
    /// Values equal the Direct3D D3D_FEATURE_LEVEL constants, so they must not be renumbered.
    /// </summary>
    internal enum GfxFeatureLevel
    {
        D3D_FEATURE_LEVEL_9_1 = 0x9100,
        D3D_FEATURE_LEVEL_9_2 = 0x9200,
        D3D_FEATURE_LEVEL_9_3 = 0x9300,
        D3D_FEATURE_LEVEL_10_0 = 0xa000,
        D3D_FEATURE_LEVEL_10_1 = 0xa100,
        D3D_FEATURE_LEVEL_11_0 = 0xb000,
        D3D_FEATURE_LEVEL_11_1 = 0xb100,
    }

    /// <summary>
    /// Passed by value to native code. The text is marshalled as a null-terminated UTF-16 pointer.
    /// </summary>
    internal struct GfxMarkupData
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string text;

        public float textSize;
        public GfxVector2 textOffset;
        public GfxColor textColor;
        public GfxColor backgroundColor;
        public IntPtr pTexture;
        public bool arrow;
    }

    internal struct GfxPathShapeData
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string label;
    }
}

namespace RobotStudio.Services.Graphics
{
    internal struct GfxSegmentData
    {
        public int gfxId;
        public float lineWidth;
        public GfxColor color;

        public int numVertices;
        public IntPtr pVertices;

        public float arrowDist;
        public float arrowSize;
        public IntPtr pZone;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string label;
        public GfxVector3 labelPos;
        public float dashLength;
    }

    internal struct GfxStereoSettings
    {
        public bool RiftMirror;
        public float RiftQuality;
        public bool AllowMultiSampling;
    }

    internal enum GfxPrimitiveType
    {
        LineList = 1,
        TriangleList = 4,
    }

    /// <summary>
    /// keys and values point to parallel arrays with numItems entries each.
    /// </summary>
    internal struct GfxSyncData
    {
        public int numItems;
        public IntPtr keys;
        public IntPtr values;
    }

    /// <summary>
    /// An element of the sprite
    /// </summary>
    internal struct GfxSpriteElement
    {
        /// <summary>
        /// The vertex this sprite element
        /// </summary>
        public GfxVector2 Position;

        /// <summary>
        /// The width and height of the sprite element
        /// </summary>
        public GfxVector2 Size;

        /// <summary>
        /// The texture location for this sprite element
        /// </summary>
        public GfxVector2 TexturePosition;

        /// <summary>
        /// The size of the texture this element is refering too
        /// </summary>
        public GfxVector2 TextureSize;

        /// <summary>
        /// The color
        /// </summary>
        public GfxColor Color;
    }

    /// <summary>
    /// Flags that tell which render list to put a graphic component in.
    /// </summary>
    [Flags]
    internal enum GfxRenderListType
    {
        /// <summary>
        /// Primary | Secondary (3) places a component in both lists.
        /// </summary>
        None        = 0x00,
        Primary     = 0x01,
        Secondary   = 0x02
    }

    /// <summary>
    /// Render state types that the render controls supports.
    /// </summary>
    public enum GfxRenderStateType
    {
        Highlight               = 0x01,
        Outline                 = 0x02,
        /// <summary>
        /// Equals Highlight | Outline. Keep the values as distinct bits so that this identity
        /// holds.
        /// </summary>
        HighlightAndOutline     = 0x03,
        Hide                    = 0x04,
        Effect                  = 0x08,
        ClipPlane               = 0x10,
        Transparent             = 0x20
    }

    /// <summary>
    /// Texture type as used by the renderer.
    /// </summary>
    internal enum GfxTextureType
    {
        /// <summary>
        /// These are plain codes, not bits: GfxTextureDDS (5) overlaps both GfxTexture2D and
        /// GfxTextureCubeMap, so compare them for equality.
        /// </summary>
        GfxTexture2D        = 0x01,
        GfxTextureVideo     = 0x02,
        GfxTextureCubeMap   = 0x04,
        GfxTextureDDS       = 0x05,
    }

    /// <summary>
    /// Texture data.
    /// </summary>
    internal struct GfxTextureData
    {
        public GfxTextureType type;
        public TextureType usage;
        public IntPtr fileName;
        public int width;
        public int height;
        public bool systemTexture;
    }

    internal struct GfxViewSettings
    {
        public GfxColor BgColorTop;
        public GfxColor BgColorBottom;

        // static lighting settings
        public GfxColor SimpleLightAmbientColor;
        public GfxColor SimpleLightDiffuseColor;
        public GfxColor SimpleLightSpecularColor; // UNUSED

        // shared settings
        public GraphicRepresentation Representation;
        public GraphicDetailLevel LevelOfDetail;
        public bool BackfaceCulling;
        public bool RenderShadows;
        public bool SimpleLighting;
        public float ScreenSizeThreshold;
        public float OutlineWidth;

        // floor settings
        public bool ShowFloor;
        public GfxColor FloorColor;
        public GfxBoundingBox FloorSize;

        // ucs settings
        public bool ShowUcsFrame;
        public bool ShowUcsGrid;
        public GfxMatrix4 UcsMatrix;
        public float GridSpaceX;
        public float GridSpaceY;

        // navigational helpers
        public bool ShowCoordSystem;
        public bool ShowScreenSprites;
        public bool HighlightBackFaces; // UNUSED
        public bool EnableClipPlane;
        public GfxVector4 ClipPlane;
        public bool AutoAlpha;
    }

    /// <summary>
    /// Camera of a view: look points in millimetres, field of view in degrees (longer side).
    /// A zero vLookDir means the direction from vLookFrom to vLookAt.
    /// </summary>
    internal struct GfxCamera
    {
        public GfxVector3 vLookFrom;
        public GfxVector3 vLookAt;
        public GfxVector3 vUp;
        public GfxVector3 vLookDir;
        public float fFOV;
        public GraphicProjection projection;
    }

    internal struct GfxViewData
    {
        /// <summary>
        /// Example: a 45° view angle and a 1000-pixel form give 2·tan(22.5°)/1000 ≈ 0.000828, the
        /// size of one pixel per unit of distance from the eye.
        /// </summary>
        public float pixelConst2; // 2*tan(ViewAngle/2)/FormHeight
        public GfxMatrix4 projectionTf;
        public GfxMatrix4 viewTf;
        public bool needRedraw;
        public float redrawTime;
        public GfxVector3 actualLookDir;
    }

    internal struct GfxWindowSettings
    {
        public IntPtr hWnd;
        public int ViewId;
        public int Width;
        public int Height;
        public int MultiSampleCount;
        public int MultiSampleQuality;
    }
}

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// Proximity detection in 3D
    /// </summary>
    internal struct GfxPickBox
    {
        public GfxVector4 plane0;
        public GfxVector4 plane1;
        public GfxVector4 plane2;
        public GfxVector4 plane3;
        public GfxVector4 plane4;
        public GfxRay ray0;
        public GfxRay ray1;
        public GfxRay ray2;
        public GfxRay ray3;
        public int viewId;
        public float pixelConst2;
        public GraphicProjection projection;
    }

    /// <summary>
    /// Device restriction, parsed by name from the GraphicsDeviceType setting.
    /// </summary>
    internal enum GfxDeviceType
    {
        Default = 0,
        Hardware = 1,
        Reference = 2,
        Warp = 3,
    }

    /// <summary>
    /// Pack = 4 must match the native packing, or every field after the first mismatch is read at
    /// the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct GfxStaticSettings
    {
        public bool CreateDX;
        public bool DebugDX;
        public uint ShadowTextureWidth;
        public uint ShadowTextureHeight;
        public bool UseDoublePresentWorkaround;
        public float ScreenScale;
        public IntPtr DefaultFont;
        public GfxDeviceType DeviceType;
        public uint LuidHigh;
        public int LuidLow;
    }

    /// <summary>
    /// One controller's pose and button state, filled by the native renderer.
    /// </summary>
    internal struct GfxInteropOpenVRControllerData
    {
        public GfxMatrix4 Transform;
        public bool Available;
        public bool TriggerPressed;
        public bool TouchPadPressed;
        public bool TouchPadTouched;
        public GfxVector2 TouchPadPosition;
    }

    /// <summary>
    /// A tracking snapshot for the headset and both controllers in one frame.
    /// </summary>
    internal struct GfxInteropOpenVRTrackingData
    {
        public GfxMatrix4 HeadTransform;
        public GfxInteropOpenVRControllerData LeftController;
        public GfxInteropOpenVRControllerData RightController;
        public bool Idle;
    }
}
