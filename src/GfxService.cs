/*
 * Starts and stops the native graphics layer and hands out views, buttons, and the shape, texture
 * and collision services. The constructor gathers settings from the app config and RobotStudio
 * options and measures screen DPI. It then initialises native graphics, reads the device
 * capabilities and starts GfxUpdater. Dispose stops GfxUpdater before shutting down native
 * graphics and the render thread. Models are shared per root object through a locked,
 * reference-counted table, and UpdateGraphics pushes model changes through GfxUpdater and redraws
 * when they are visible.
 */
using System;
using System.Collections.Generic;
using ABB.Robotics.Math;
using RobotStudio;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using System.Runtime.InteropServices;
using System.Configuration;

namespace RobotStudio.Services.Graphics
{
    public class GfxService : IApiGfxService, IDisposable
    {
        GraphicCapabilities _caps;

        GfxShapeFactory _shapeFactory = new GfxShapeFactory();
        GfxCollisionDetector _collisionDetector = new GfxCollisionDetector();
        GfxTextureService _textureService = new GfxTextureService();
        Dictionary<object, GfxModelBase> _models = new Dictionary<object, GfxModelBase>();

        public GfxService(bool createDX)
        {
            GfxStaticSettings settings = new GfxStaticSettings();
            settings.CreateDX = createDX;

            // DebugDX is only overridden when the key is present and non-empty; any value other
            // than "true", in any case, turns it off.
            string debugDX = ConfigurationManager.AppSettings["DebugDX"];
            if (!String.IsNullOrEmpty(debugDX))
                settings.DebugDX = String.Equals(debugDX, "true", StringComparison.OrdinalIgnoreCase);

            // A missing option yields 2048, which is used for both the shadow texture width and
            // height.
            int shadowTextureSize = (int)(Options.GetValue("RobotStudio", "Graphics.ShadowTextureSize") ?? 2048);
            settings.ShadowTextureWidth = (uint)shadowTextureSize;
            settings.ShadowTextureHeight = (uint)shadowTextureSize;

            string useDoublePresentWorkaround = ConfigurationManager.AppSettings["DoublePresentWorkaround"] ?? "";
            settings.UseDoublePresentWorkaround = useDoublePresentWorkaround.Equals("true", StringComparison.OrdinalIgnoreCase);

            string limitToDeviceType = ConfigurationManager.AppSettings["GraphicsDeviceType"] ?? "";
            // Enum.TryParse sets DeviceType to the enum's default value when the name is empty or
            // unknown, and its result is not checked.
            Enum.TryParse(limitToDeviceType, out settings.DeviceType);

            using (System.Windows.Forms.Control ctrl = new System.Windows.Forms.Control())
            using (System.Drawing.Graphics g = ctrl.CreateGraphics())
            {
                // Scale is relative to 96 DPI, so a 144 DPI display gives 1.5. The value goes both
                // to the native settings and to the static ScreenScale.
                float screenScale = g.DpiX / 96.0f;
                settings.ScreenScale = screenScale;
                ScreenScale = screenScale;
            }

            String defaultFontName = Options.GetValue("RobotStudio", "Graphics.DefaultFont") as String ?? "Consolas";
            // The font name gets a ".dat" suffix, giving "Consolas.dat" by default, and is passed
            // as an unmanaged UTF-16 string.
            settings.DefaultFont = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(defaultFontName + ".dat");

            int retVal = GfxInterop.GfxInitialize(RobotStudioAPI.DataDirectory, new GfxHost(), settings);

            // The string is freed as soon as GfxInitialize returns, so it is only valid during
            // that call.
            Marshal.FreeHGlobal(settings.DefaultFont);

            // A nonzero return is treated as an HRESULT, logged, and thrown as the matching
            // exception.
            if (retVal != 0)
            {
                Exception ex = Marshal.GetExceptionForHR(retVal);
                ABB.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex, false);
                throw ex;
            }

            GfxDeviceCaps devCaps;
            GfxInterop.GfxGetDeviceCaps(out devCaps);

            // Devices below feature level 10.1 report no advanced lighting.
            _caps.SupportsAdvancedLighting = devCaps.FeatureLevel >= GfxFeatureLevel.D3D_FEATURE_LEVEL_10_1;
            _caps.MaxMultiSampleCount = (int)devCaps.MaxMultiSampleCount;
            _caps.MaxTextureSize = (int)devCaps.MaxTextureSize;

            GfxUpdater.Initialize();

            // The device line is only logged for the Developer build tag or when a device type was
            // configured. The feature level is sent to the usage log in every case.
            if (ApiConfiguration.BuildTag == "Developer" || !String.IsNullOrEmpty(limitToDeviceType))
                Logger.AddMessage($"Graphics device: '{devCaps.DeviceDesc}', feature level {devCaps.FeatureLevel}");
        
            UsageLogger.Log("GraphicsFeatureLevel", devCaps.FeatureLevel.ToString());
        }

        public void Dispose()
		{
			_textureService.Dispose();
			GfxUpdater.Shutdown();
			GfxInterop.GfxShutdown();
			GraphicView.ShutdownRenderThread();
		}

        public IApiGfxView CreateGfxView(int multiSampleCount)
        {
            return new GraphicView(multiSampleCount);
        }

        /// <summary>
        /// One model per root object. Each acquire adds a reference and must be matched by
        /// ReleaseGfxModel. Unsupported root types throw. The table is locked, as the render thread
        /// acquires VR models while the UI thread updates.
        /// </summary>
        public IApiGfxModel AcquireGfxModel(object rootObject)
        {
            lock (_models)
            {
                GfxModelBase model;
                if (!_models.TryGetValue(rootObject, out model))
                {
                    // Type checks run in this order, so a root implementing more than one of these
                    // interfaces gets the first matching model type.
                    if (rootObject is IGfxObject)
                        model = new GfxStationModel((IGfxObject)rootObject);
                    else if (rootObject is TemporaryGraphicCollection)
                        model = new GfxTempModel((TemporaryGraphicCollection)rootObject);
                    else if (rootObject is IGfxShape)
                        model = new GfxShapeModel((IGfxShape)rootObject);
                    else
                        throw new InvalidOperationException();

                    _models.Add(rootObject, model);
                }

                model.AddRef();
                return model;
            }
        }

        public void ReleaseGfxModel(object rootObject)
        {
            lock (_models)
            {
                // The indexer throws KeyNotFoundException for a root that has no model in the
                // table.
                GfxModelBase model = _models[rootObject];

                // When the count reaches zero the model is disposed and removed, so a later
                // acquire builds a new one.
                if (model.Release() == 0)
                {
                    model.Dispose();
                    _models.Remove(rootObject);
                }
            }
        }

        internal static float ScreenScale
        {
            get;
            set;
        }

        public IApiGfxShapeFactory ShapeFactory
        {
            get { return _shapeFactory; }
        }

        public IApiGfxTextureService TextureService
        {
            get { return _textureService; }
        }

		public IApiGfxCollisionDetector CollisionDetector
		{
			get { return _collisionDetector; }
		}

		public bool RenderDynamic
        {
            get { return GraphicView.RenderDynamic; }
            set { GraphicView.RenderDynamic = value; }
        }

        public void RedrawIfNeeded()
        {
            GraphicView.RedrawIfNeeded();
        }

        public IApiGfxButton CreateButton(int x, int y, System.Drawing.Bitmap bmp)
        {
            return new GfxButton(x, y, bmp);
        }

        public GraphicCapabilities Caps
        {
            get { return _caps; }
        }

        public static bool DisableFinalizerCleanup { get; set; }

        public void UpdateGraphics(IEnumerable<IApiGfxModel> models, bool force)
        {
            // Null means every model. The values are copied under the lock, so GfxUpdater works on
            // the snapshot without holding it.
            if (models == null)
                lock (_models)
                    models = new List<GfxModelBase>(_models.Values);

            bool hasVisibleGraphicsChanges;
            GfxUpdater.UpdateGraphics(models, force, out hasVisibleGraphicsChanges);

            // Redraws only when the updater reports changes that are visible.
            if (hasVisibleGraphicsChanges)
                GraphicView.RedrawIfNeeded();
        }

        public bool IsStereoModeAvailable(GraphicStereoMode mode)
        {
            // Every stereo mode needs advanced lighting, read here from
            // GraphicControl.Capabilities rather than _caps. Anaglyph needs nothing more, while
            // the headset modes also need a connected device.
            if (!GraphicControl.Capabilities.SupportsAdvancedLighting)
                return false;

            switch (mode)
            {
                case GraphicStereoMode.OculusRift: return GfxInterop.OculusRiftConnected();
                case GraphicStereoMode.HTCVive: return GfxInterop.OpenVRConnected();
                case GraphicStereoMode.Anaglyph: return true;
                default: return false;
            }
        }
    }
}
