// Stand-in for the native graphics engine (GfxEngine): C mirrors of the interop structs of
// src/GfxStructs.cs and src/Managed.cs (bool = 4-byte BOOL, strings UTF-16), and the engine's
// objects. Lengths are millimetres. Matrices hold columns x, y, z, t and map M * v.
#pragma once
#include <cstdint>
#include <cstring>
#include <cmath>
#include <vector>
#include <string>
#include <mutex>
#include <condition_variable>
#include <thread>

typedef int32_t BOOL;
typedef int32_t HRESULT;
#define API extern "C" __attribute__((visibility("default")))
const HRESULT S_OK_ = 0, E_FAIL_ = (HRESULT)0x80004005, E_INVALIDARG_ = (HRESULT)0x80070057, E_INVALIDDATA_ = (HRESULT)0x8007000D;

struct V2 { float u, v; };
struct V3 { float x, y, z; };
struct V4 { float x, y, z, w; };
struct M4 { V4 x, y, z, t; };
struct Color { float r, g, b, a; };
struct BBox { V3 min, max; };
struct Ray { V3 o, d; };
struct Material { Color amb, dif, spec, emi; int32_t shininess; };
struct PickRay { Ray ray; int32_t projection; float radius, sinAngle, pixelConst2; BOOL useRadiusForSurf, backFaceCull; };
struct PickResult { int32_t gfxID, bodyID, faceID, type; V3 point; BOOL validPoint; float distance; BOOL topmost; void* pEffect; };
struct EffectData { int32_t type; Material material; void *pTexture, *pNormalMap, *pSphereEnvMap, *pCubeEnvMap; int32_t blendMode; float textureLuminosity; };
struct SimpleShapeData { int32_t type, flags; EffectData effect; int32_t pickType; float lineWidth; int32_t numVertices; float *pVertices, *pNormals, *pTexCoords, *pColors; int32_t numIndices; int32_t* pIndices; };
struct LightData { int32_t type; V3 position, direction; Color color; float ambient, diffuse, specular, spotAngle, range; BOOL viewSpace, castShadows; };
struct PointCloudData { int32_t numPoints; float* points; float size; Color color; void* texture; float* colors; };
struct ParticleData { float spawnRate, lifeTime; V3 startPositionRnd, startVelocity, startVelocityRnd, acceleration; float startSize, startSizeRnd, sizeRate; Color color; float alphaRate; void* texture; };
struct DeviceCaps { int32_t featureLevel; BOOL warp; uint32_t maxMultiSampleCount; BOOL ovrAvailable; uint32_t maxTextureSize; char16_t deviceDesc[128]; };
struct MarkupData { const char16_t* text; float textSize; V2 textOffset; Color textColor, backgroundColor; void* pTexture; BOOL arrow; };
struct PathShapeData { const char16_t* label; };
struct SegmentData { int32_t gfxId; float lineWidth; Color color; int32_t numVertices; float* pVertices; float arrowDist, arrowSize; void* pZone; const char16_t* label; V3 labelPos; float dashLength; };
struct StereoSettings { BOOL riftMirror; float riftQuality; BOOL allowMultiSampling; };
struct SyncData { int32_t numItems; int32_t *keys, *values; };
struct SpriteElement { V2 position, size, texturePosition, textureSize; Color color; };
struct TextureData { int32_t type, usage; const char16_t* fileName; int32_t width, height; BOOL systemTexture; };
struct ViewSettings {
	Color bgTop, bgBottom, ambient, diffuse, specular; int32_t representation, levelOfDetail; BOOL backfaceCulling, renderShadows, simpleLighting;
	float screenSizeThreshold, outlineWidth; BOOL showFloor; Color floorColor; BBox floorSize; BOOL showUcsFrame, showUcsGrid; M4 ucs;
	float gridSpaceX, gridSpaceY; BOOL showCoordSystem, showScreenSprites, highlightBackFaces, enableClipPlane; V4 clipPlane; BOOL autoAlpha; };
struct ViewData { float pixelConst2; M4 projectionTf, viewTf; BOOL needRedraw; float redrawTime; V3 actualLookDir; };
struct WindowSettings { void* hWnd; int32_t viewId, width, height, multiSampleCount, multiSampleQuality; };
struct PickBox { V4 plane[5]; Ray ray[4]; int32_t viewId; float pixelConst2; int32_t projection; };
#pragma pack(push, 4)
struct StaticSettings { BOOL createDX, debugDX; uint32_t shadowTextureWidth, shadowTextureHeight; BOOL useDoublePresentWorkaround; float screenScale; const char16_t* defaultFont; int32_t deviceType; uint32_t luidHigh; int32_t luidLow; };
#pragma pack(pop)
struct VRController { M4 transform; BOOL available, triggerPressed, touchPadPressed, touchPadTouched; V2 touchPadPosition; };
struct VRTracking { M4 head; VRController left, right; BOOL idle; };
struct Camera { V3 lookFrom, lookAt, up, lookDir; float fov; int32_t projection; };
struct FrameShapeData { int32_t type, gfxId; float lineWidth; V3 p[6]; Color c[6]; const char16_t* label; float labelSize; BOOL coordLabels; };
struct FaceData {
	int32_t numVertices; V3 *pVertices, *pNormals; V2* pTexCoords; float* pVertexWeights; int32_t* pVertexWeightIndices;
	int32_t numCenterPoints; V3* pCenterPoints; int32_t numMidPoints; V3* pMidPoints; int32_t numEndPoints; V3* pEndPoints;
	int32_t numTriIndices; int32_t* pTriIndices; int32_t numWireIndices; int32_t* pWireIndices; EffectData effect; int32_t flags; };
struct CollisionResult { int32_t type; V3 point1, point2; float distance; };
struct MeshInfo { int32_t numBodies, numFaces, numVertices, numTriangles; };

// Host enum values (see the team contracts).
enum { PT_Surface = 1, PT_Transformation = 2, PT_Markup = 4, PT_Root = 8, PT_PathProc = 0x10 };
enum { RF_Hidden = 1, RF_FrontFacing = 2 };
enum { RS_Highlight = 1, RS_Outline = 2, RS_Hide = 4, RS_Effect = 8, RS_ClipPlane = 0x10, RS_Transparent = 0x20 };
enum { RD_HideArrows = 4, RD_HideMarkups = 8, RD_NoRenderStates = 0x10, RD_NoOverlays = 0x20, RD_ColorKeying = 0x40 };
enum { MD_Vertices = 1, MD_Normals = 2, MD_TexCoords = 4, MD_Weights = 8, MD_WeightIdx = 0x10, MD_Center = 0x20, MD_Mid = 0x40, MD_End = 0x80,
	MD_Tri = 0x100, MD_Wire = 0x200, MD_Effects = 0x400, MD_Flags = 0x800 };
enum { PROJ_Perspective = 0, PROJ_Parallel = 1 };

// ---- math ----
inline V3 v3(double x, double y, double z) { return V3{ (float)x, (float)y, (float)z }; }
inline V3 operator+(V3 a, V3 b) { return v3(a.x + b.x, a.y + b.y, a.z + b.z); }
inline V3 operator-(V3 a, V3 b) { return v3(a.x - b.x, a.y - b.y, a.z - b.z); }
inline V3 operator*(V3 a, double s) { return v3(a.x * s, a.y * s, a.z * s); }
inline double dot(V3 a, V3 b) { return (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z; }
inline V3 cross(V3 a, V3 b) { return v3((double)a.y * b.z - (double)a.z * b.y, (double)a.z * b.x - (double)a.x * b.z, (double)a.x * b.y - (double)a.y * b.x); }
inline double len(V3 a) { return std::sqrt(dot(a, a)); }
inline V3 norm(V3 a) { double l = len(a); return l > 0 ? a * (1 / l) : a; }
M4 identity();
M4 mul(const M4& a, const M4& b);
V4 mul(const M4& m, V4 v);
V3 xform(const M4& m, V3 p);     // point (divides by w)
V3 xdir(const M4& m, V3 d);      // direction (rotation part)
M4 inverse(const M4& m);
BBox emptyBox();
bool valid(const BBox& b);
void grow(BBox& b, V3 p);
void grow(BBox& b, const BBox& o);
BBox xform(const M4& m, const BBox& b);
void corners(const BBox& b, V3 c[8]);

// ---- objects ----
struct Obj { int refs = 0; virtual ~Obj() {} };
void addRef(Obj* o);
void release(Obj* o);
template <class T> struct Ref {   // holding reference
	T* p = nullptr;
	Ref() {}
	Ref(T* q) : p(q) { addRef(p); }
	Ref(const Ref& r) : p(r.p) { addRef(p); }
	~Ref() { release(p); }
	Ref& operator=(const Ref& r) { addRef(r.p); release(p); p = r.p; return *this; }
	T* operator->() const { return p; }
	operator T*() const { return p; }
};

struct Texture : Obj { TextureData data{}; std::vector<uint32_t> pixels; };
struct Effect : Obj {
	EffectData d;
	explicit Effect(const EffectData& e);
	~Effect();
};
struct Face {
	int id = 0, flags = 0, pickType = PT_Surface;
	std::vector<V3> v, n; std::vector<V2> tc; std::vector<float> w; std::vector<int32_t> wi, tri, wire; std::vector<Color> col;
	Ref<Effect> fx;
};
struct Body { int id = 0; std::vector<Face> faces; };
struct Mesh { std::vector<Body> bodies; };

// Reader/writer lock that any thread may release; the writing thread may lock again.
struct RWLock {
	std::mutex m; std::condition_variable cv; int readers = 0, depth = 0; std::thread::id writer;
	bool tryLock(bool write, bool wait);
	void unlock(bool write);
};

enum ShapeKind { SK_Simple, SK_Composite, SK_Frame, SK_Markup, SK_Particles, SK_PointCloud, SK_Path, SK_Geo };
struct Shape : Obj {
	ShapeKind kind = SK_Simple;
	std::vector<Mesh> lods;           // lods[0] is the full mesh
	Mesh hull; bool hasHull = false;  // convex hull, addressed as LOD -1
	std::vector<Ref<Shape>> children; // composite children, path zones
	std::u16string text;              // markup text, path/frame label
	BBox extra = emptyBox();          // extent not given by vertices (particles, markups)
	int changes = 0; bool dynamic = false;
	FrameShapeData frame{}; MarkupData markup{}; ParticleData particles{};
	std::vector<SegmentData> segs; std::vector<std::u16string> segLabels;   // path segments as given (read back by Test_ShapeData)
	RWLock lock;
	Mesh& mesh() { if (lods.empty()) lods.resize(1); return lods[0]; }
};
Shape* cloneShape(const Shape& s);
BBox shapeBox(Shape* s, int childId);
template <class F> void forFaces(Shape* s, int childId, F f) {   // childId -1: all; else a body or face id
	for (auto& b : s->mesh().bodies)
		for (auto& fc : b.faces)
			if (childId < 0 || b.id == childId || fc.id == childId) f(b, fc);
	for (auto& c : s->children) forFaces(c.p, childId, f);
}

struct Cmd { enum { Push, Shape, Pop } op; int id = 0, flags = 0; M4 m{}; Ref<::Shape> shape; float alpha = 1; BBox box{}; bool hasBox = false; std::vector<M4> bones; };
struct RState { int gfxId, shapeId, usage, viewId, type; Ref<Effect> fx; V4 plane; };
struct RenderList : Obj { int type; std::vector<Cmd> cmds; std::vector<RState> states; };
struct WriteBuf { RenderList* rl; std::vector<Cmd> cmds; std::vector<RState> states; };
struct Sprite : Obj { Ref<Texture> tex; std::vector<SpriteElement> elements; };
struct Scene : Obj { std::vector<Ref<RenderList>> lists; std::vector<Ref<Sprite>> sprites; };
struct PickSet : Obj { std::vector<PickResult> results; std::vector<Ref<Effect>> effects; size_t next = 0; };

// Visits every shape command of a render list with its world matrix and effective flags.
template <class F> void walk(RenderList* rl, F f) {
	std::vector<M4> stack{ identity() }; std::vector<int> flags{ 0 };
	for (auto& c : rl->cmds) {
		if (c.op == Cmd::Push) { stack.push_back(mul(stack.back(), c.m)); flags.push_back(flags.back() | c.flags); }
		else if (c.op == Cmd::Pop) { if (stack.size() > 1) { stack.pop_back(); flags.pop_back(); } }
		else f(c, stack.back(), flags.back() | c.flags);
	}
}

extern std::recursive_mutex g_lock;
extern unsigned g_generation;   // bumped on every change that needs a redraw
#define LOCK std::lock_guard<std::recursive_mutex> _guard(g_lock)
void reportError(const char* msg, int severity);   // IGfxHost.OnError; call without g_lock held
API BOOL OculusRiftConnected();
API BOOL OpenVRConnected();
inline void* vfn(void* com, int i) { return (*(void***)com)[i]; }   // COM vtable slot
Effect* faceEffect(const Face& f);
Color faceColor(const Face& f);

// Ray picking of one shape placed with world matrix m; appends to results.
struct RayQuery { Ray ray; double radius, sinAngle; bool radiusForSurf, cull; int filter; };
void pickShape(Shape* s, const M4& m, const RayQuery& q, int gfxId, PickSet& out);
