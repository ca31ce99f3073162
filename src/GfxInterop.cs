/*
 * Declares the native graphics engine's entry points as static extern methods, all Cdecl and bound
 * to one library name. Native objects travel as IntPtr handles: create and pick functions return
 * one, and the other functions take it as their first argument. Renderers, scenes, render lists,
 * shapes, sprites and textures are built by chaining these calls. Render lists are written through
 * a buffer handle that RenderList_BeginUpdate returns and RenderList_EndUpdate takes back, with
 * the Add, Replace and render-state writes in between. Structs cross by value or through out
 * parameters, and array arguments come with an explicit count.
 */
using System;
using System.Runtime.InteropServices;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Entry points of the native graphics engine. Lengths are millimetres, strings UTF-16,
	/// bool a 4-byte BOOL, structs by value. Objects returned by create functions carry no
	/// reference for the caller; pick result sets carry one.
	/// </summary>
	internal static class GfxInterop
	{
		/// <summary>
		/// DllImport resolves this bare name by the platform's loading rules and adds the library
		/// extension itself. The library is loaded on the first call to any method here, so a
		/// missing file shows up then as DllNotFoundException, not when the class is first touched.
		/// </summary>
		const string Dll = "GfxEngine";

		// Engine, device, reference counting
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int GfxInitialize([MarshalAs(UnmanagedType.LPWStr)] string dataDirectory, IGfxHost host, GfxStaticSettings settings);
		/// <summary>
		/// Counterpart of GfxInitialize, which reports its outcome only through its int result.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GfxShutdown();
		/// <summary>
		/// The engine fills the struct and the marshaller copies it back into caps; nothing of the
		/// caller's copy is sent in.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GfxGetDeviceCaps(out GfxDeviceCaps caps);
		/// <summary>
		/// This and OpenVRConnected return the default-marshalled bool, so any nonzero 32-bit value
		/// from the engine reads as true.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool OculusRiftConnected();
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool OpenVRConnected();
		/// <summary>
		/// Each AddRef has to be matched by exactly one RefCounted_Release on the same pointer. A
		/// result set from Pick_PickRay or Pick_PickBox already holds its reference, so it needs
		/// only the Release once its results are read. An object from a create function needs an
		/// AddRef before a Release, or the Release drops a reference nobody took.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RefCounted_AddRef(IntPtr obj);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RefCounted_Release(IntPtr obj);

		// Renderers
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr CreateViewRenderer();
		/// <summary>
		/// The renderer calls below take this pointer, or one from CreateViewRenderer, as their
		/// first argument. DeleteRenderer takes it at the end, and the pointer must not be passed
		/// again after that.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr CreateBitmapRenderer();
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void DeleteRenderer(IntPtr renderer);
		/// <summary>
		/// The settings struct is copied in by value, so later changes to the caller's copy need
		/// another call. The int result is the only sign of failure.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int Renderer_SetWindowSettings(IntPtr renderer, GfxWindowSettings settings);
		/// <summary>
		/// scene is a pointer from Scene_Create.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_SetScene(IntPtr renderer, IntPtr scene);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_SetCamera(IntPtr renderer, GfxCamera camera);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_SetViewSettings(IntPtr renderer, GfxViewSettings settings);
		/// <summary>
		/// count tells the engine how many entries of lights to read. The array is marshalled for
		/// this call only, so count must not exceed lights.Length.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_SetLights(IntPtr renderer, int count, GfxLightData[] lights);
		/// <summary>
		/// The four integer edges go in the order left, top, right, bottom.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_SetRubberband(IntPtr renderer, int left, int top, int right, int bottom);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_SetStereoMode(IntPtr renderer, GraphicStereoMode mode, GfxStereoSettings settings);
		/// <summary>
		/// Called ahead of Render. needRedraw is written by the engine and copied back as a
		/// four-byte BOOL; no value is sent in.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_BeforeRedraw(IntPtr renderer, out bool needRedraw);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Render(IntPtr renderer, GfxRedrawFlags flags, GfxRenderListType lists, float frameTime);
		/// <summary>
		/// The struct is copied out once, so it is a snapshot and does not follow later camera or
		/// window changes.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_GetViewData(IntPtr renderer, out GfxViewData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_CalcViewData(IntPtr renderer);
		/// <summary>
		/// dest is unmanaged memory owned by the caller, and stride is the byte distance from one
		/// row to the next. The buffer needs at least stride times the row count in bytes.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Renderer_GetBitmapData(IntPtr renderer, IntPtr dest, int stride);
		/// <summary>
		/// Read result only when this returns true, since an out struct carries no guarantee that
		/// the engine wrote it otherwise.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Renderer_FindColorKey(IntPtr renderer, int colorKey, out GfxPickResult result);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void BitmapRenderer_SetTransparent(IntPtr renderer, bool transparent);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern uint ViewRenderer_OvrGetInputState(IntPtr renderer);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void ViewRenderer_OvrRecenterPose(IntPtr renderer);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void ViewRenderer_OvrToggleDebugDisplay(IntPtr renderer);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void ViewRenderer_OpenVRGetTrackingData(IntPtr renderer, out GfxInteropOpenVRTrackingData data);
		/// <summary>
		/// shape is a native shape pointer, and transform, passed by value, places it for the
		/// controller that controllerIndex selects.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void ViewRenderer_OpenVRSetControllerShape(IntPtr renderer, int controllerIndex, IntPtr shape, GfxMatrix4 transform);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void ViewRenderer_OpenVRHapticFeedback(IntPtr renderer, float left, float right);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void ViewRenderer_OpenVRSetControllerRenderLists(IntPtr renderer, IntPtr leftRenderList, IntPtr rightRenderList);

		// Scenes
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Scene_Create();
		/// <summary>
		/// Scene_RemoveRenderList takes the same pair of pointers and undoes this.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Scene_AddRenderList(IntPtr scene, IntPtr renderList);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Scene_RemoveRenderList(IntPtr scene, IntPtr renderList);
		/// <summary>
		/// Read box only when this returns true.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Scene_GetBoundingBox(IntPtr scene, out GfxBoundingBox box);
		/// <summary>
		/// sprite comes from Sprite_CreateSprite; Scene_RemoveSprite undoes this with the same
		/// pair.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Scene_AddSprite(IntPtr scene, IntPtr sprite);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Scene_RemoveSprite(IntPtr scene, IntPtr sprite);

		// Render lists
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr RenderList_Create(GfxRenderListType type);
		/// <summary>
		/// Returns the write buffer that every Add, Replace, SetBoneMatrix and render-state call
		/// below takes. The same buffer then goes to RenderList_EndUpdate, after which no write
		/// call may use it.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr RenderList_BeginUpdate(IntPtr renderList, bool full);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_EndUpdate(IntPtr renderList, IntPtr writeBuf);
		/// <summary>
		/// Opens a level with transform mat, and the matching RenderList_AddPop closes it.
		/// GfxTempModel writes one push, one shape and one pop per graphic, with ids 0, 1, 2 and so
		/// on. A graphic without a shape takes no id, so three graphics where the middle one has no
		/// shape give ids 0 and 1.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_AddPush(IntPtr writeBuf, int gfxId, GfxRenderFlags flags, GfxMatrix4 mat);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_AddPop(IntPtr writeBuf);
		/// <summary>
		/// gfxId is the id by which the Replace and SetBoneMatrix calls later address this entry.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_AddShape(IntPtr writeBuf, int gfxId, GfxRenderFlags flags, IntPtr shape, float alphaFactor);
		/// <summary>
		/// The Replace calls find their entry by the gfxId it was added with, so ids must be unique
		/// in the list for a replace to reach one entry.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_ReplaceTransform(IntPtr writeBuf, int gfxId, GfxMatrix4 mat);
		/// <summary>
		/// This one returns bool, unlike the other Replace calls, so the caller learns whether the
		/// shape was swapped.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool RenderList_ReplaceShape(IntPtr writeBuf, int gfxId, IntPtr shape);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_ReplaceBoundingBox(IntPtr writeBuf, int gfxId, GfxBoundingBox box);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_ReplaceRenderFlags(IntPtr writeBuf, int gfxId, GfxRenderFlags flags);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_SetBoneMatrix(IntPtr writeBuf, int gfxId, int boneIndex, GfxMatrix4 mat);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_ClearRenderStates(IntPtr writeBuf);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_AddRenderState(IntPtr writeBuf, int gfxId, int shapeId, int usage, int viewId, GfxRenderStateType type, IntPtr effect);
		/// <summary>
		/// Same as RenderList_AddRenderState, but it carries a plane as a four-component vector
		/// instead of an effect pointer.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void RenderList_AddRenderState2(IntPtr writeBuf, int gfxId, int shapeId, int usage, int viewId, GfxRenderStateType type, GfxVector4 plane);
		/// <summary>
		/// Takes the render list itself, not a write buffer, so it can be called outside
		/// BeginUpdate/EndUpdate. global selects the coordinate frame box is given in, and box is
		/// read only on true.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool RenderList_GetBoundingBox(IntPtr renderList, int gfxId, bool global, out GfxBoundingBox box);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool RenderList_GetTransform(IntPtr renderList, int gfxId, out GfxMatrix4 mat);

		// Effects
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Effect_CreateEffect(GfxEffectData data);
		/// <summary>
		/// Returns the struct by value. GfxSimpleShapeHelper turns such data into a Material with
		/// ToMaterial.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern GfxEffectData Effect_GetData(IntPtr effect);

		// Shapes
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_Clone(IntPtr shape);
		/// <summary>
		/// childId picks a part of the shape; GfxSimpleShapeHelper passes -1 when it reads an
		/// effect.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Shape_GetBoundingBox(IntPtr shape, int childId, out GfxBoundingBox box);
		/// <summary>
		/// TryGetLock reports with its bool whether the lock was taken, and GetLock gives nothing
		/// back. Each lock that was taken is released by Shape_ReleaseLock with the same write
		/// flag.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Shape_TryGetLock(IntPtr shape, bool write);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_GetLock(IntPtr shape, bool write);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_ReleaseLock(IntPtr shape, bool write);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_DeleteBuffers(IntPtr shape);
		/// <summary>
		/// GfxSimpleShapeHelper.UpdateDynamicShape calls this with childId -1 and filter 0. When
		/// the call returns false, the helper uses a white Material instead of data.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Shape_GetEffect(IntPtr shape, int childId, GfxMaterialFilter filter, out GfxEffectData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_SetEffect(IntPtr shape, int childId, GfxMaterialFilter filter, GfxEffectData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Shape_GetMeshInfo(IntPtr shape, out MeshInfo info);
		/// <summary>
		/// Children are added one at a time with Shape_AddToCompositeShape on the pointer this
		/// returns.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreateCompositeShape();
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_AddToCompositeShape(IntPtr composite, IntPtr child);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreateFrameShape(GfxFrameShapeData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreateMarkupShape(GfxMarkupData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreateParticleSystem(GfxParticleSystemData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_SetParticleSystemData(IntPtr shape, GfxParticleSystemData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreatePointCloud(GfxPointCloudData data);
		/// <summary>
		/// The returned pointer is then filled by Shape_AddPathSegment and Shape_AddPathFrame.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreatePathShape(GfxPathShapeData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_AddPathSegment(IntPtr pathShape, GfxSegmentData segment);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_AddPathFrame(IntPtr pathShape, GfxFrameShapeData frame);
		/// <summary>
		/// GfxSimpleShapeHelper.CreateShape disposes data as soon as this returns, so the engine
		/// must be done with its buffers by then. For dynamic shapes the helper stores the pick
		/// type under the returned pointer. For example, CreateTriangleShape(mat, flags,
		/// PickResultType.None, true) stores None for that pointer.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Shape_CreateSimpleShape(GfxSimpleShapeData data, bool dynamic);
		/// <summary>
		/// UpdateDynamicShape passes data built from the shape's current effect and its stored pick
		/// type, then disposes data after this returns.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Shape_UpdateSimpleShape(IntPtr shape, GfxSimpleShapeData data);

		// Geometry shapes
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int GeoShape_SaveToStream(IntPtr shape, IGfxStream stream);
		/// <summary>
		/// Returns an int HRESULT. GfxShapeFactory treats any negative value as failure and throws
		/// through Marshal.ThrowExceptionForHR before shape is used; otherwise it wraps shape in a
		/// GfxGeoShape. The interface arguments are marshalled as COM interfaces.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int GeoShape_LoadFromStream(IGfxStream stream, IGfxProgress progress, out IntPtr shape);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_SyncGfxIds(IntPtr shape, bool save, GfxSyncData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int GeoShape_GetChangeCount(IntPtr shape);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_ReverseNormals(IntPtr shape, int childId);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_ApplyTransform(IntPtr shape, int childId, GfxMatrix4 mat);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool GeoShape_HasTexCoords(IntPtr shape, int childId);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_TransformTexCoords(IntPtr shape, int childId, GfxTexCoordOp op, float u, float v);
		/// <summary>
		/// value is meaningful only when the call returns true.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool GeoShape_GetMeshFlag(IntPtr shape, int childId, MeshFlags flag, out bool value);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_SetMeshFlag(IntPtr shape, int childId, MeshFlags flag, bool set);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool GeoShape_ReplaceEffect(IntPtr shape, int childId, GfxEffectData oldEffect, GfxMaterialFilter compareFilter, GfxEffectData newEffect);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_GenerateNormals(IntPtr shape, int childId, float maxAngle);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool GeoShape_GetSnapPoint(IntPtr shape, int childId, GfxVector3 point, SnapMode mode, out GfxVector3 result);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool GeoShape_HasLod(IntPtr shape, int lod);
		/// <summary>
		/// Bodies are looked up by index within a level of detail, and faces by index within a body
		/// id. The int results are the ids that GeoShape_GetFaceData takes.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int GeoShape_GetBody(IntPtr shape, int lod, int index);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int GeoShape_GetFace(IntPtr shape, int lod, int bodyId, int index);
		/// <summary>
		/// GeoShape_FreeFaceData takes a struct of this type by ref, so its fields go in and come
		/// back out.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool GeoShape_GetFaceData(IntPtr shape, int lod, int bodyId, int faceId, MeshDataTypes type, out GfxFaceData data);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_FreeFaceData(ref GfxFaceData data);
		/// <summary>
		/// count tells the engine how many ids to read from the array, which is marshalled for this
		/// call only; the same holds for GeoShape_Reduce.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_ReduceBody(IntPtr shape, int bodyId, int[] facesToKeep, int count);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_Reduce(IntPtr shape, int[] bodiesToKeep, int count);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_EnsureConvexHull(IntPtr shape, int quality, IGfxProgress progress);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void GeoShape_RemoveLod(IntPtr shape, int lod);

		// Picking and collision
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Pick_PickRay(IntPtr scene, IntPtr renderer, GfxPickRay ray, PickResultType filter, GfxRenderFlags flags, GfxRenderListType lists);
		/// <summary>
		/// Like Pick_PickRay, returns a result set that holds a reference. Read it with
		/// Pick_ClosestResult or Pick_NextResult, then release it once with RefCounted_Release.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Pick_PickBox(IntPtr scene, IntPtr renderer, GfxPickBox box, PickResultType filter, GfxRenderFlags flags, GfxRenderListType lists);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Pick_ClosestResult(IntPtr results, out GfxPickResult result);
		/// <summary>
		/// A loop calls this until it returns false; result is meaningful only on true.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Pick_NextResult(IntPtr results, out GfxPickResult result);
		/// <summary>
		/// Tests a ray against a single shape placed by tf, with no scene or renderer. No result
		/// set is created, so there is nothing to release.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern bool Pick_PickShape(IntPtr shape, GfxMatrix4 tf, GfxPickRay ray, out GfxPickResult result);
		/// <summary>
		/// Intersect returns a GfxCollisionResult struct by value, and Intersect2 returns a
		/// CollisionType for the same arguments.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern GfxCollisionResult CollisionDetector_Intersect(IntPtr shape0, GfxMatrix4 tf0, IntPtr shape1, GfxMatrix4 tf1, float nearMiss, bool fastCheck);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern CollisionType CollisionDetector_Intersect2(IntPtr shape0, GfxMatrix4 tf0, IntPtr shape1, GfxMatrix4 tf1, float nearMiss, bool fastCheck);
		/// <summary>
		/// Returns the distance as a float and writes a point on each shape into pt0 and pt1, each
		/// in the frame set by its transform.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern float CollisionDetector_Distance(IntPtr shape0, int childId0, GfxMatrix4 tf0, out GfxVector3 pt0, IntPtr shape1, int childId1, GfxMatrix4 tf1, out GfxVector3 pt1, float threshold);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern float CollisionDetector_PointDistance(GfxVector3 point, IntPtr shape, int childId, GfxMatrix4 tf, out GfxVector3 hitPoint, out GfxVector3 hitNormal, float threshold);
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntersectionType CollisionDetector_IntersectVolume(IntPtr shape, GfxMatrix4 tf, GfxBoundingBox box, GfxMatrix4 boxTf);

		// Sprites and textures
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Sprite_CreateSprite(int numElements, IntPtr texture);
		/// <summary>
		/// index runs from 0 to one less than the numElements passed to Sprite_CreateSprite for
		/// this sprite.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void Sprite_SetElement(IntPtr sprite, int index, GfxSpriteElement element);
		/// <summary>
		/// stride is the byte distance between pixel rows at argbPixels. The returned pointer is
		/// the kind Sprite_CreateSprite takes as its texture.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr Texture_CreateFromBitmap(GfxTextureData data, IntPtr argbPixels, int stride);
	}
}
