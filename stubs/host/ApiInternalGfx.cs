// Stand-in for the host program's API: the RobotStudio.API.Internal graphics interfaces that the
// graphics service implements (members as the service's public classes declare them).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.API.Internal
{
	public interface IApiGfxService
	{
		GraphicCapabilities Caps { get; }
		IApiGfxTextureService TextureService { get; }
		IApiGfxShapeFactory ShapeFactory { get; }
		IApiGfxCollisionDetector CollisionDetector { get; }
		bool RenderDynamic { get; set; }
		IApiGfxView CreateGfxView(int multiSampleCount);
		IApiGfxModel AcquireGfxModel(object rootObject);
		void ReleaseGfxModel(object rootObject);
		void RedrawIfNeeded();
		IApiGfxButton CreateButton(int x, int y, Bitmap bmp);
		void UpdateGraphics(IEnumerable<IApiGfxModel> models, bool force);
		bool IsStereoModeAvailable(GraphicStereoMode mode);
	}

	public interface IApiGfxView
	{
		Control Control { get; }
		int ViewID { get; }
		IList<GfxViewState> ViewStates { get; }
		double NavigationSensitivity { get; set; }
		Vector3 LookAt { get; set; }
		Vector3 LookFrom { get; set; }
		Vector3 UpVec { get; set; }
		double FieldOfView { get; set; }
		bool Examining { get; set; }
		void CopyCamera(IApiGfxView from);
		void SetViewCenter(Vector3 center, double time);
		void FlyTo(Vector3 lookAt, Vector3 lookFrom, double time = 0, Vector3? upVec = null);
		void ViewAll(double time);
		void ViewAll(Vector3 direction, double time);
		void ExamineBox(BoundingBox box, Vector3 direction, double time);
		void ExaminePoint(Vector3 point, double radius, Vector3 direction, double time);
		void Unexamine(double time);
		void Zoom(double dX, double time);
		void Zoom(Point centerPoint, double dX, double time);
		void Zoom(Vector3 towards, double dX, double time);
		void ZoomRect(int left, int top, int right, int bottom, double time);
		void Rotate(double dX, double dY, double time);
		void Pan(double dX, double dY, double time);

		Ray RayFromScreenPos(double x, double y);
		PickRay PickRayFromScreenPos(double x, double y, double pickRadius);
		PickResult? SimplePick(PickRay ray, PickResultType type, bool primary, bool secondary);
		IEnumerable<PickResult> Pick(PickRay ray, PickResultType filter);
		IEnumerable<PickResult> Pick(Rectangle rect, PickResultType filter);
		Task<PickResult[]> GetVisible(IGfxShape obj);
		Task<PickResult[]> PickVisible(Rectangle rect);
		Point ProjectPointToScreen(Vector3 point);
		Matrix4 ViewTransform { get; }

		Color BackgroundColorTop { get; set; }
		Color BackgroundColorBottom { get; set; }
		Color BackgroundColor { get; set; }
		GraphicRepresentation Representation { get; set; }
		GraphicDetailLevel DetailLevel { get; set; }
		bool BackfaceCulling { get; set; }
		double ScreenSizeThreshold { get; set; }
		GraphicProjection Projection { get; set; }
		bool RenderShadows { get; set; }
		bool SimpleLighting { get; set; }
		bool ShowFloor { get; set; }
		Color FloorColor { get; set; }
		RectangleF FloorSize { get; set; }
		bool FloorAutoSize { get; set; }
		bool ShowUCSFrame { get; set; }
		bool ShowUCSGrid { get; set; }
		Matrix4 UCS { get; set; }
		double GridSpaceX { get; set; }
		double GridSpaceY { get; set; }
		bool ShowCoordinateSystem { get; set; }
		bool ShowButtons { get; set; }
		bool SuspendRedraw { get; set; }
		void SetRubberband(Rectangle rect);
		bool HighlightBackFaces { get; set; }
		bool TouchNavigation { get; set; }
		ClipPlane ClipPlane { get; set; }
		int MultiSampleCount { get; set; }
		GraphicStereoMode StereoMode { get; set; }
		bool AutoAlpha { get; set; }

		void Redraw(bool force, bool block);
		void AddRenderList(IntPtr nativeRenderList);
		void RemoveRenderList(IntPtr nativeRenderList);
		Cursor DefaultCursor { get; set; }
		Cursor TransientCursor { get; set; }
		Task<Bitmap> RenderToBitmap(object obj, int width, int height, ScreenshotOptions options, Vector3? lookAt, Vector3? lookFrom, Vector3? lookDir);
		event MouseRectangleEventHandler MouseRectangle;
		void AddSprite(IApiGfxSprite sprite);
		void RemoveSprite(IApiGfxSprite sprite);
		event Action<IApiGfxButton> GfxButtonTrack;
		event Action<IApiGfxButton> GfxButtonClick;
		LightCollection LightSource { get; set; }
		Camera Camera { get; set; }
		void SyncCamera(Camera camera, bool updateView, float time);
		void SimulateClick(MouseEventArgs e);
		bool VirtualTime { set; }
		void SetVirtualTime(float time);
		int GetAndResetRedrawCount();
	}

	public interface IApiGfxModel
	{
		IntPtr NativeRenderList { get; }
		object RootObject { get; }
		void Update(bool force);
	}

	public interface IApiGfxShapeModel : IApiGfxModel
	{
		void SetSelection(IEnumerable<int> selection);
	}

	public interface IApiGfxStationModel : IApiGfxModel
	{
		ProjectObject LookupObject(int gfxId);
		BoundingBox? GetBoundingBox(IGfxObject gfxObject, bool global);
		Matrix4? GetGlobalTransform(IGfxObject gfxObj);
	}

	public interface IApiGfxSprite
	{
		IntPtr NativeSprite { get; }
		Point Position { get; set; }
		Size Size { get; }
		float Scale { get; set; }
		Rectangle Rect { get; }
	}

	public interface IApiGfxButton : IApiGfxSprite
	{
		bool Checked { get; set; }
		bool Enabled { get; set; }
	}

	public interface IApiGfxCollisionDetector
	{
		CollisionResult Intersect(IGfxGeoShape shape0, Matrix4 tf0, IGfxGeoShape shape1, Matrix4 tf1, bool fastCheck, double nearMiss);
		CollisionType Intersect2(IGfxGeoShape shape0, Matrix4 tf0, IGfxShape shape1, Matrix4 tf1, bool fastCheck, double nearMiss);
		double Distance(IGfxGeoShape shape0, int childId0, Matrix4 tf0, out Vector3 pt0, IGfxGeoShape shape1, int childId1, Matrix4 tf1, out Vector3 pt1, double threshold);
		double PointDistance(Vector3 testPoint, IGfxGeoShape shape, int childId, Matrix4 tf, out Vector3 hitPoint, out Vector3 hitPointNormal, double threshold);
		bool IntersectRay(IGfxGeoShape shape, Matrix4 tf, Ray ray, double radius, out Vector3 hitPoint, out int bodyId, out int faceId);
		IntersectionType IntersectVolume(IGfxGeoShape shape, Matrix4 tf, BoundingBox box, Matrix4 boxTf);
	}

	public interface IApiGfxShapeFactory
	{
		IGfxGeoShape LoadGeoShape(Stream stream, ProgressNotification progress, double progressStart, double progressEnd);
	}

	public interface IApiGfxTextureService
	{
		GfxTexture GetBuiltinTexture(GfxBuiltinTexture texture);
	}

	public interface IGfxShape : IDisposable
	{
		IntPtr NativeShape { get; }
		BoundingBox GetBoundingBox(int childId);
		IGfxShape Clone();
		IDisposable Lock(bool write);
		void DeleteBuffers();
		Material GetEffect(int childId, GfxMaterialFilter filter);
		void SetEffect(int childId, GfxMaterialFilter filter, Material mat);
	}

	/// <summary>Geometry shape (bodies, faces, meshes). Cast to IGfxShape for the shape members.</summary>
	public interface IGfxGeoShape
	{
		void Save(Stream stream);
		void SyncGfxIDs(IEnumerable<BodyDefinition> bodyDefs, bool save, out Dictionary<int, int> map);
		int GetChangeCount();
		void ReverseNormals(int childId);
		MeshInfo GetMeshInfo();
		void ApplyTransform(int childId, Matrix4 mat);
		bool HasTexCoords(int childId);
		void TransformTexCoords(int childId, GfxTexCoordOp op, float uval, float vval);
		bool? GetMeshFlag(int childId, MeshFlags flag);
		void SetMeshFlag(int childId, MeshFlags flag, bool set);
		void SetEffect(int childId, GfxMaterialFilter filter, Material mat);
		bool ReplaceEffect(int childId, Material oldMat, GfxMaterialFilter compFilter, Material newMat);
		void GenerateNormals(int childId, float maxAngle);
		Vector3? GetSnapPoint(int childId, Vector3 point, SnapMode mode);
		bool HasLod(int lod);
		IEnumerable<int> GetMeshBodies(int lod);
		IEnumerable<int> GetMeshFaces(int lod, int bodyId);
		object GetMeshData(int lod, int bodyId, int faceId, MeshDataTypes type);
		void ReduceBody(int bodyId, int[] facesToKeep);
		void Reduce(int[] bodiesToKeep);
		void EnsureConvexHull(int quality, IProgressCallback progress);
		void RemoveLod(int lod);
	}
}
