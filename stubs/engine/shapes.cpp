// Stand-in for the native graphics engine: shapes (simple, composite, frame, markup, particle
// system, point cloud, path, geometry) and the geometry-shape queries.
//
// Geometry stream format (little endian, written through IGfxStream, read by
// GeoShape_LoadFromStream):
//   char[4] "GFXS", u32 version (1), u32 lodCount,
//   per LOD:  u32 bodyCount, per body: i32 gfxId, u32 faceCount,
//   per face: i32 gfxId, i32 meshFlags, i32 pickType, GfxMaterial (68 bytes: 16 floats ambient,
//             diffuse, specular, emission RGBA + i32 shininess), i32 blendMode, f32 luminosity,
//             u32 vertexCount, f32[3n] vertices (mm), u32 parts (1 normals, 2 tex coords,
//             4 vertex weights), then f32[3n] normals, f32[2n] tex coords, f32[4n] weights +
//             i32[4n] weight indices as flagged, u32 triIndexCount, i32[], u32 wireIndexCount, i32[].
// Texture pointers are not stored. Progress (0..1) is reported per body.
// Convex hulls (GeoShape_EnsureConvexHull) are kept as LOD 1: one body, one face.
#include "gfx.h"
#include <map>
#include <array>
#include <algorithm>
#include <cstdlib>

enum { TEX_FILTER = 1, PRIM_LINES = 1, PRIM_TRIANGLES = 4, FRAME_RECT = 1 };

Effect* faceEffect(const Face& f) { return f.fx.p; }
Color faceColor(const Face& f) { return f.fx ? f.fx->d.material.dif : Color{ 0.7f, 0.7f, 0.7f, 1 }; }
static Ref<Effect> colorEffect(Color c) { EffectData d{}; d.material.amb = d.material.dif = c; return Ref<Effect>(new Effect(d)); }
static void changed(Shape* s) { s->changes++; g_generation++; }

Shape* cloneShape(const Shape& s) {
	auto c = new Shape;
	c->kind = s.kind; c->lods = s.lods; c->children = s.children; c->text = s.text; c->extra = s.extra;
	c->dynamic = s.dynamic; c->frame = s.frame; c->markup = s.markup; c->particles = s.particles;
	return c;
}
BBox shapeBox(Shape* s, int childId) {
	BBox b = emptyBox();
	for (auto& bd : s->mesh().bodies) for (auto& f : bd.faces) if (childId < 0 || bd.id == childId || f.id == childId) for (auto& p : f.v) grow(b, p);
	if (childId < 0) grow(b, s->extra);
	for (auto& c : s->children) grow(b, shapeBox(c, childId));
	return b;
}

// ---- creation ----
static Face simpleFace(const SimpleShapeData& d) {
	Face f; int n = d.numVertices > 0 ? d.numVertices : 0;
	f.flags = d.flags; f.pickType = d.pickType; f.fx = Ref<Effect>(new Effect(d.effect));
	if (d.pVertices) f.v.assign((V3*)d.pVertices, (V3*)d.pVertices + n);
	if (d.pNormals) f.n.assign((V3*)d.pNormals, (V3*)d.pNormals + n);
	if (d.pTexCoords) f.tc.assign((V2*)d.pTexCoords, (V2*)d.pTexCoords + n);
	if (d.pColors) f.col.assign((Color*)d.pColors, (Color*)d.pColors + n);
	if (d.pIndices && d.numIndices > 0) (d.type == PRIM_LINES ? f.wire : f.tri).assign(d.pIndices, d.pIndices + d.numIndices);
	return f;
}
static void setSimple(Shape* s, const SimpleShapeData& d) { s->mesh().bodies.assign(1, Body{ 0, { simpleFace(d) } }); }
API Shape* Shape_CreateSimpleShape(SimpleShapeData d, BOOL dynamic) { LOCK; auto s = new Shape; s->dynamic = dynamic; setSimple(s, d); return s; }
API void Shape_UpdateSimpleShape(Shape* s, SimpleShapeData d) { LOCK; if (s) { setSimple(s, d); changed(s); } }
API Shape* Shape_CreateCompositeShape() { LOCK; auto s = new Shape; s->kind = SK_Composite; return s; }
API void Shape_AddToCompositeShape(Shape* s, Shape* child) { LOCK; if (s && child) { s->children.push_back(Ref<Shape>(child)); changed(s); } }

// Frames: CoordSys = axis lines p0-p1, p2-p3, p4-p5; Rectangle = outline p0..p3 around centre p4.
static Body frameBody(const FrameShapeData& d) {
	Face f; f.pickType = PT_Transformation; f.fx = colorEffect(d.c[0]);
	int n = d.type == FRAME_RECT ? 5 : 6;
	f.v.assign(d.p, d.p + n); f.col.assign(d.c, d.c + n);
	f.wire = d.type == FRAME_RECT ? std::vector<int32_t>{ 0, 1, 1, 2, 2, 3, 3, 0 } : std::vector<int32_t>{ 0, 1, 2, 3, 4, 5 };
	return Body{ d.gfxId > 0 ? d.gfxId : 0, { f } };
}
static std::u16string u16(const char16_t* s) { return s ? std::u16string(s) : std::u16string(); }
API Shape* Shape_CreateFrameShape(FrameShapeData d) {
	LOCK;
	auto s = new Shape; s->kind = SK_Frame; s->text = u16(d.label); d.label = nullptr; s->frame = d;
	s->mesh().bodies.push_back(frameBody(d));
	return s;
}
API Shape* Shape_CreateMarkupShape(MarkupData d) {
	LOCK;
	auto s = new Shape; s->kind = SK_Markup; s->text = u16(d.text); d.text = nullptr; s->markup = d;
	Face f; f.pickType = PT_Markup; f.fx = colorEffect(d.textColor); f.v.push_back(V3{ 0, 0, 0 });
	s->mesh().bodies.push_back(Body{ 0, { f } });
	return s;
}
// Particles stay within the start spread plus the travel over their life time and their size.
static void setParticles(Shape* s, const ParticleData& d) {
	s->particles = d;
	double t = d.lifeTime > 0 ? d.lifeTime : 0, size = std::fabs(d.startSize) + std::fabs(d.startSizeRnd) + std::fmax(0.0, d.sizeRate * t);
	float* r = (float*)&d.startPositionRnd, *v = (float*)&d.startVelocity, *vr = (float*)&d.startVelocityRnd, *a = (float*)&d.acceleration;
	float* lo = (float*)&s->extra.min, *hi = (float*)&s->extra.max;
	for (int i = 0; i < 3; i++) {
		double end = v[i] * t + 0.5 * a[i] * t * t, spread = std::fabs(r[i]) + std::fabs(vr[i]) * t + size / 2;
		lo[i] = (float)(std::fmin(0.0, end) - spread); hi[i] = (float)(std::fmax(0.0, end) + spread);
	}
}
API Shape* Shape_CreateParticleSystem(ParticleData d) { LOCK; auto s = new Shape; s->kind = SK_Particles; setParticles(s, d); return s; }
API void Shape_SetParticleSystemData(Shape* s, ParticleData d) { LOCK; if (s) { setParticles(s, d); changed(s); } }
API Shape* Shape_CreatePointCloud(PointCloudData d) {
	LOCK;
	auto s = new Shape; s->kind = SK_PointCloud;
	Face f; f.fx = colorEffect(d.color); int n = d.numPoints > 0 ? d.numPoints : 0;
	if (d.points) f.v.assign((V3*)d.points, (V3*)d.points + n);
	if (d.colors) f.col.assign((Color*)d.colors, (Color*)d.colors + n);
	V3 h{ d.size / 2, d.size / 2, d.size / 2 };
	for (auto& p : f.v) { grow(s->extra, p - h); grow(s->extra, p + h); }
	s->mesh().bodies.push_back(Body{ 0, { f } });
	return s;
}
API Shape* Shape_CreatePathShape(PathShapeData d) { LOCK; auto s = new Shape; s->kind = SK_Path; s->text = u16(d.label); return s; }
API void Shape_AddPathSegment(Shape* s, SegmentData d) {
	LOCK;
	if (!s) return;
	Face f; f.pickType = PT_PathProc; f.fx = colorEffect(d.color);
	if (d.pVertices && d.numVertices > 0) f.v.assign((V3*)d.pVertices, (V3*)d.pVertices + d.numVertices);
	for (int i = 1; i < (int)f.v.size(); i++) { f.wire.push_back(i - 1); f.wire.push_back(i); }
	s->mesh().bodies.push_back(Body{ d.gfxId > 0 ? d.gfxId : 0, { f } });
	if (d.pZone) s->children.push_back(Ref<Shape>((Shape*)d.pZone));
	s->segLabels.push_back(u16(d.label)); d.pVertices = nullptr; d.label = nullptr; s->segs.push_back(d);
	changed(s);
}
// Test read-back: the text of the shape (child >= 0: of that child), or with seg >= 0 that path
// segment as given (no vertices) and its label; returns the number of path segments.
API int32_t Test_ShapeData(Shape* s, int32_t child, int32_t seg, SegmentData* out, char16_t* text, int32_t n) {
	LOCK;
	if (s && child >= 0) s = child < (int)s->children.size() ? s->children[child].p : nullptr;
	if (!s) return -1;
	std::u16string t = s->text;
	if (seg >= 0 && seg < (int)s->segs.size()) { *out = s->segs[seg]; t = s->segLabels[seg]; }
	if (text && n > 0) { size_t k = std::min(t.size(), (size_t)n - 1); t.copy(text, k); text[k] = 0; }
	return (int32_t)s->segs.size();
}
API void Shape_AddPathFrame(Shape* s, FrameShapeData d) { LOCK; if (s) { s->mesh().bodies.push_back(frameBody(d)); changed(s); } }
API Shape* Shape_Clone(Shape* s) { LOCK; return s ? cloneShape(*s) : nullptr; }

// ---- generic queries ----
API BOOL Shape_GetBoundingBox(Shape* s, int32_t childId, BBox* b) { LOCK; *b = s ? shapeBox(s, childId) : emptyBox(); return valid(*b); }
API BOOL Shape_TryGetLock(Shape* s, BOOL write) { return s ? s->lock.tryLock(write, false) : 0; }
API void Shape_GetLock(Shape* s, BOOL write) { if (s) s->lock.tryLock(write, true); }
API void Shape_ReleaseLock(Shape* s, BOOL write) { if (s) s->lock.unlock(write); }
API void Shape_DeleteBuffers(Shape*) {}   // the stand-in keeps no device buffers
API BOOL Shape_GetEffect(Shape* s, int32_t childId, int32_t, EffectData* d) {
	LOCK;
	Effect* e = nullptr;
	if (s) forFaces(s, childId, [&](Body&, Face& f) { if (!e) e = f.fx; });
	if (e) *d = e->d; else *d = EffectData{};
	return e != nullptr;
}
static void setEffect(Face& f, EffectData d, int filter) {
	if (!(filter & TEX_FILTER) && f.fx) memcpy(&d.pTexture, &f.fx->d.pTexture, 4 * sizeof(void*));   // keep the textures
	f.fx = Ref<Effect>(new Effect(d));
}
API Shape* Shape_SetEffect(Shape* s, int32_t childId, int32_t filter, EffectData d) {
	LOCK;
	if (s) { forFaces(s, childId, [&](Body&, Face& f) { setEffect(f, d, filter); }); changed(s); }
	return nullptr;   // changed in place
}
API BOOL Shape_GetMeshInfo(Shape* s, MeshInfo* mi) {
	LOCK;
	*mi = MeshInfo{};
	if (!s) return 0;
	std::vector<int> bodies;
	forFaces(s, -1, [&](Body& b, Face& f) {
		if (std::find(bodies.begin(), bodies.end(), b.id) == bodies.end()) bodies.push_back(b.id);
		mi->numFaces++; mi->numVertices += (int)f.v.size(); mi->numTriangles += (int)f.tri.size() / 3;
	});
	mi->numBodies = (int)bodies.size();
	return mi->numFaces > 0;
}

// ---- stream ----
struct Writer { std::string buf; template <class T> void put(const T& v) { buf.append((const char*)&v, sizeof v); } template <class T> void arr(const std::vector<T>& v) { buf.append((const char*)v.data(), v.size() * sizeof(T)); } };
struct Reader {
	void* s; HRESULT hr = 0;
	bool get(void* p, size_t n) {
		if (hr < 0 || !n) return hr >= 0;
		uint32_t got = 0;
		hr = ((HRESULT(*)(void*, void*, uint32_t, uint32_t*))vfn(s, 3))(s, p, (uint32_t)n, &got);
		if (hr >= 0 && got != n) hr = E_INVALIDDATA_;
		return hr >= 0;
	}
	template <class T> T val() { T v{}; get(&v, sizeof v); return v; }
	uint32_t count(uint32_t max = 1u << 26) { uint32_t n = val<uint32_t>(); if (n > max) { hr = E_INVALIDDATA_; n = 0; } return n; }
	template <class T> void arr(std::vector<T>& v, size_t n) { v.resize(hr < 0 ? 0 : n); get(v.data(), v.size() * sizeof(T)); }
};
static void progress(void* p, double v) { if (p) ((HRESULT(*)(void*, double))vfn(p, 3))(p, v); }

API HRESULT GeoShape_SaveToStream(Shape* s, void* stream) {
	if (!s || !stream) return E_INVALIDARG_;
	Writer w;
	{
		LOCK;
		w.buf = "GFXS"; w.put(1u); w.put((uint32_t)s->lods.size());
		for (auto& m : s->lods) {
			w.put((uint32_t)m.bodies.size());
			for (auto& b : m.bodies) {
				w.put(b.id); w.put((uint32_t)b.faces.size());
				for (auto& f : b.faces) {
					EffectData e = f.fx ? f.fx->d : EffectData{};
					w.put(f.id); w.put(f.flags); w.put(f.pickType); w.put(e.material); w.put(e.blendMode); w.put(e.textureLuminosity);
					uint32_t n = (uint32_t)f.v.size(), parts = (f.n.size() == n && n) | (f.tc.size() == n && n) << 1 | (f.w.size() == 4 * n && f.wi.size() == 4 * n && n) << 2;
					w.put(n); w.arr(f.v); w.put(parts);
					if (parts & 1) w.arr(f.n);
					if (parts & 2) w.arr(f.tc);
					if (parts & 4) { w.arr(f.w); w.arr(f.wi); }
					w.put((uint32_t)f.tri.size()); w.arr(f.tri); w.put((uint32_t)f.wire.size()); w.arr(f.wire);
				}
			}
		}
	}
	uint32_t written = 0;
	HRESULT hr = ((HRESULT(*)(void*, const void*, uint32_t, uint32_t*))vfn(stream, 4))(stream, w.buf.data(), (uint32_t)w.buf.size(), &written);
	return hr < 0 ? hr : written == w.buf.size() ? S_OK_ : E_FAIL_;
}
API HRESULT GeoShape_LoadFromStream(void* stream, void* prog, Shape** out) {
	*out = nullptr;
	if (!stream) return E_INVALIDARG_;
	Reader r{ stream };
	char magic[4] = {};
	r.get(magic, 4);
	if (r.hr < 0) return r.hr;
	if (memcmp(magic, "GFXS", 4) || r.val<uint32_t>() != 1) return r.hr < 0 ? r.hr : E_INVALIDDATA_;
	std::vector<Mesh> lods(r.count(64));
	for (size_t l = 0; l < lods.size() && r.hr >= 0; l++) {
		lods[l].bodies.resize(r.count());
		for (size_t bi = 0; bi < lods[l].bodies.size() && r.hr >= 0; bi++) {
			auto& b = lods[l].bodies[bi];
			b.id = r.val<int32_t>(); b.faces.resize(r.count());
			for (auto& f : b.faces) {
				EffectData e{};
				f.id = r.val<int32_t>(); f.flags = r.val<int32_t>(); f.pickType = r.val<int32_t>();
				e.material = r.val<Material>(); e.blendMode = r.val<int32_t>(); e.textureLuminosity = r.val<float>();
				f.fx = Ref<Effect>(new Effect(e));
				uint32_t n = r.count(); r.arr(f.v, n);
				uint32_t parts = r.val<uint32_t>();
				if (parts & 1) r.arr(f.n, n);
				if (parts & 2) r.arr(f.tc, n);
				if (parts & 4) { r.arr(f.w, 4 * n); r.arr(f.wi, 4 * n); }
				r.arr(f.tri, r.count()); r.arr(f.wire, r.count());
				for (int32_t i : f.tri) if (i < 0 || (uint32_t)i >= n) r.hr = E_INVALIDDATA_;
				for (int32_t i : f.wire) if (i < 0 || (uint32_t)i >= n) r.hr = E_INVALIDDATA_;
			}
			if (l == 0) progress(prog, (bi + 1.0) / lods[0].bodies.size());
		}
	}
	if (r.hr < 0) return r.hr;
	LOCK;
	auto s = new Shape; s->kind = SK_Geo; s->lods.swap(lods);
	*out = s;
	return S_OK_;
}

// ---- geometry queries ----
API void GeoShape_SyncGfxIds(Shape* s, BOOL, SyncData d) {
	LOCK;
	if (!s || d.numItems <= 0) return;
	std::map<int, int> m;
	for (int i = 0; i < d.numItems; i++) m[d.keys[i]] = d.values[i];
	auto map = [&](int& id) { auto it = m.find(id); if (it != m.end()) id = it->second; };
	for (auto& l : s->lods) for (auto& b : l.bodies) { map(b.id); for (auto& f : b.faces) map(f.id); }
	changed(s);
}
API int32_t GeoShape_GetChangeCount(Shape* s) { LOCK; return s ? s->changes : 0; }
API void GeoShape_ReverseNormals(Shape* s, int32_t childId) {
	LOCK;
	if (!s) return;
	forFaces(s, childId, [](Body&, Face& f) {
		for (auto& n : f.n) n = n * -1;
		for (size_t i = 0; i + 2 < f.tri.size(); i += 3) std::swap(f.tri[i + 1], f.tri[i + 2]);
	});
	changed(s);
}
API void GeoShape_ApplyTransform(Shape* s, int32_t childId, M4 m) {
	LOCK;
	if (!s) return;
	forFaces(s, childId, [&](Body&, Face& f) { for (auto& p : f.v) p = xform(m, p); for (auto& n : f.n) n = norm(xdir(m, n)); });
	changed(s);
}
API BOOL GeoShape_HasTexCoords(Shape* s, int32_t childId) { LOCK; bool r = false; if (s) forFaces(s, childId, [&](Body&, Face& f) { r |= !f.tc.empty(); }); return r; }
// Set: planar mapping along the face's main normal axis with texture size (u, v) in mm; 1 Scale; 2 Offset.
API void GeoShape_TransformTexCoords(Shape* s, int32_t childId, int32_t op, float u, float v) {
	LOCK;
	if (!s) return;
	forFaces(s, childId, [&](Body&, Face& f) {
		if (op == 0) {
			V3 n{};
			for (size_t i = 0; i + 2 < f.tri.size(); i += 3) n = n + cross(f.v[f.tri[i + 1]] - f.v[f.tri[i]], f.v[f.tri[i + 2]] - f.v[f.tri[i]]);
			for (auto& x : f.n) n = n + x;
			int a = std::fabs(n.x) >= std::fabs(n.y) && std::fabs(n.x) >= std::fabs(n.z) ? 0 : std::fabs(n.y) >= std::fabs(n.z) ? 1 : 2;
			int i = a == 0 ? 1 : 0, j = a == 2 ? 1 : 2;
			f.tc.resize(f.v.size());
			for (size_t k = 0; k < f.v.size(); k++) { float* p = &f.v[k].x; f.tc[k] = V2{ u ? p[i] / u : p[i], v ? p[j] / v : p[j] }; }
		}
		else for (auto& t : f.tc) t = op == 1 ? V2{ t.u * u, t.v * v } : V2{ t.u + u, t.v + v };
	});
	changed(s);
}
API BOOL GeoShape_GetMeshFlag(Shape* s, int32_t childId, int32_t flag, BOOL* value) {
	LOCK;
	int seen = 0;   // 1: set somewhere, 2: clear somewhere
	if (s) forFaces(s, childId, [&](Body&, Face& f) { seen |= (f.flags & flag) ? 1 : 2; });
	*value = seen == 1;
	return seen == 1 || seen == 2;
}
API void GeoShape_SetMeshFlag(Shape* s, int32_t childId, int32_t flag, BOOL set) {
	LOCK;
	if (s) { forFaces(s, childId, [&](Body&, Face& f) { f.flags = set ? f.flags | flag : f.flags & ~flag; }); changed(s); }
}
API BOOL GeoShape_ReplaceEffect(Shape* s, int32_t childId, EffectData oldE, int32_t filter, EffectData newE) {
	LOCK;
	bool any = false;
	if (s) forFaces(s, childId, [&](Body&, Face& f) {
		EffectData e = f.fx ? f.fx->d : EffectData{};
		if (memcmp(&e.material, &oldE.material, sizeof(Material)) || e.blendMode != oldE.blendMode || e.textureLuminosity != oldE.textureLuminosity) return;
		if ((filter & TEX_FILTER) && memcmp(&e.pTexture, &oldE.pTexture, 4 * sizeof(void*))) return;
		setEffect(f, newE, filter); any = true;
	});
	if (any) changed(s);
	return any;
}
// Smooth normals: each vertex averages the normals of its triangles that lie within maxAngle
// (degrees) of its first triangle.
API void GeoShape_GenerateNormals(Shape* s, int32_t childId, float maxAngle) {
	LOCK;
	if (!s) return;
	double cosMax = std::cos(maxAngle * M_PI / 180);
	forFaces(s, childId, [&](Body&, Face& f) {
		std::vector<V3> first(f.v.size()), sum(f.v.size());
		std::vector<char> has(f.v.size());
		for (size_t i = 0; i + 2 < f.tri.size(); i += 3) {
			V3 n = norm(cross(f.v[f.tri[i + 1]] - f.v[f.tri[i]], f.v[f.tri[i + 2]] - f.v[f.tri[i]]));
			for (int k = 0; k < 3; k++) {
				int vi = f.tri[i + k];
				if (!has[vi]) { has[vi] = 1; first[vi] = n; }
				if (dot(first[vi], n) >= cosMax) sum[vi] = sum[vi] + n;
			}
		}
		f.n.resize(f.v.size());
		for (size_t i = 0; i < f.v.size(); i++) if (has[i]) f.n[i] = norm(sum[i]);
	});
	changed(s);
}

// Edges: the wire segments, else the boundary edges of the triangles.
static std::vector<std::pair<int, int>> edges(const Face& f) {
	std::vector<std::pair<int, int>> e;
	for (size_t i = 0; i + 1 < f.wire.size(); i += 2) e.push_back({ f.wire[i], f.wire[i + 1] });
	if (!e.empty()) return e;
	std::map<std::pair<int, int>, int> cnt;
	for (size_t i = 0; i + 2 < f.tri.size(); i += 3)
		for (int k = 0; k < 3; k++) { int a = f.tri[i + k], b = f.tri[i + (k + 1) % 3]; cnt[{ std::min(a, b), std::max(a, b) }]++; }
	for (auto& c : cnt) if (c.second == 1) e.push_back(c.first);
	return e;
}
static V3 center(const Face& f) { V3 c{}; for (auto& p : f.v) c = c + p; return f.v.empty() ? c : c * (1.0 / f.v.size()); }
static std::vector<V3> midPoints(const Face& f) { std::vector<V3> r; for (auto& e : edges(f)) r.push_back((f.v[e.first] + f.v[e.second]) * 0.5); return r; }
static std::vector<V3> endPoints(const Face& f) {
	std::vector<int> ids; for (auto& e : edges(f)) { ids.push_back(e.first); ids.push_back(e.second); }
	std::sort(ids.begin(), ids.end()); ids.erase(std::unique(ids.begin(), ids.end()), ids.end());
	std::vector<V3> r; for (int i : ids) r.push_back(f.v[i]); return r;
}
// SnapMode: 1 vertex, 2 edge (mid points), 3 centre of a face.
API BOOL GeoShape_GetSnapPoint(Shape* s, int32_t childId, V3 p, int32_t mode, V3* out) {
	LOCK;
	double best = 1e300;
	if (s) forFaces(s, childId, [&](Body&, Face& f) {
		std::vector<V3> c = mode == 1 ? f.v : mode == 2 ? midPoints(f) : mode == 3 ? std::vector<V3>{ center(f) } : std::vector<V3>{};
		if (f.v.empty()) c.clear();
		for (auto& q : c) if (len(q - p) < best) { best = len(q - p); *out = q; }
	});
	return best < 1e300;
}
static Mesh* lodMesh(Shape* s, int lod) { return s && lod >= 0 && lod < (int)s->lods.size() ? &s->lods[lod] : nullptr; }
static Body* findBody(Mesh* m, int id) { if (m) for (auto& b : m->bodies) if (b.id == id) return &b; return nullptr; }
API BOOL GeoShape_HasLod(Shape* s, int32_t lod) { LOCK; Mesh* m = lodMesh(s, lod); return m && !m->bodies.empty(); }
API void GeoShape_RemoveLod(Shape* s, int32_t lod) { LOCK; if (Mesh* m = lodMesh(s, lod)) { m->bodies.clear(); changed(s); } }
API int32_t GeoShape_GetBody(Shape* s, int32_t lod, int32_t i) { LOCK; Mesh* m = lodMesh(s, lod); return m && i >= 0 && i < (int)m->bodies.size() ? m->bodies[i].id : -1; }
API int32_t GeoShape_GetFace(Shape* s, int32_t lod, int32_t body, int32_t i) {
	LOCK; Body* b = findBody(lodMesh(s, lod), body); return b && i >= 0 && i < (int)b->faces.size() ? b->faces[i].id : -1;
}
template <class T> static T* dup(const std::vector<T>& v) { if (v.empty()) return nullptr; T* p = (T*)malloc(v.size() * sizeof(T)); memcpy(p, v.data(), v.size() * sizeof(T)); return p; }
API BOOL GeoShape_GetFaceData(Shape* s, int32_t lod, int32_t body, int32_t face, int32_t type, FaceData* d) {
	LOCK;
	*d = FaceData{};
	Body* b = findBody(lodMesh(s, lod), body);
	Face* f = nullptr;
	if (b) for (auto& x : b->faces) if (x.id == face) f = &x;
	if (!f) return 0;
	d->numVertices = (int)f->v.size();
	if (type & MD_Vertices) d->pVertices = dup(f->v);
	if (type & MD_Normals) d->pNormals = dup(f->n);
	if (type & MD_TexCoords) d->pTexCoords = dup(f->tc);
	if (type & MD_Weights) d->pVertexWeights = dup(f->w);
	if (type & MD_WeightIdx) d->pVertexWeightIndices = dup(f->wi);
	if (type & MD_Center) { d->numCenterPoints = f->v.empty() ? 0 : 1; d->pCenterPoints = dup(f->v.empty() ? std::vector<V3>{} : std::vector<V3>{ center(*f) }); }
	if (type & MD_Mid) { auto m = midPoints(*f); d->numMidPoints = (int)m.size(); d->pMidPoints = dup(m); }
	if (type & MD_End) { auto e = endPoints(*f); d->numEndPoints = (int)e.size(); d->pEndPoints = dup(e); }
	if (type & MD_Tri) { d->numTriIndices = (int)f->tri.size(); d->pTriIndices = dup(f->tri); }
	if (type & MD_Wire) { d->numWireIndices = (int)f->wire.size(); d->pWireIndices = dup(f->wire); }
	if (f->fx) d->effect = f->fx->d;
	d->flags = f->flags;
	return 1;
}
API void GeoShape_FreeFaceData(FaceData* d) {
	for (void* p : { (void*)d->pVertices, (void*)d->pNormals, (void*)d->pTexCoords, (void*)d->pVertexWeights, (void*)d->pVertexWeightIndices,
		(void*)d->pCenterPoints, (void*)d->pMidPoints, (void*)d->pEndPoints, (void*)d->pTriIndices, (void*)d->pWireIndices }) free(p);
	*d = FaceData{};
}
API void GeoShape_ReduceBody(Shape* s, int32_t body, const int32_t* keep, int32_t n) {
	LOCK;
	Body* b = findBody(lodMesh(s, 0), body);
	if (!b) return;
	auto& fs = b->faces;
	fs.erase(std::remove_if(fs.begin(), fs.end(), [&](Face& f) { return std::find(keep, keep + n, f.id) == keep + n; }), fs.end());
	changed(s);
}
API void GeoShape_Reduce(Shape* s, const int32_t* keep, int32_t n) {
	LOCK;
	if (!lodMesh(s, 0)) return;
	auto& bs = s->lods[0].bodies;
	bs.erase(std::remove_if(bs.begin(), bs.end(), [&](Body& b) { return std::find(keep, keep + n, b.id) == keep + n; }), bs.end());
	changed(s);
}

// Incremental convex hull of all LOD-0 vertices (at most `quality` of them, evenly picked, when
// quality > 0), stored as LOD 1.
API void GeoShape_EnsureConvexHull(Shape* s, int32_t quality, void* prog) {
	std::vector<V3> all, p;
	{
		LOCK;
		if (!s || GeoShape_HasLod(s, 1)) { progress(prog, 1); return; }
		forFaces(s, -1, [&](Body&, Face& f) { all.insert(all.end(), f.v.begin(), f.v.end()); });
	}
	size_t step = quality > 0 && all.size() > (size_t)quality ? (all.size() + quality - 1) / quality : 1;
	for (size_t i = 0; i < all.size(); i += step) p.push_back(all[i]);
	Face hull;
	typedef std::array<int, 3> Tri;
	std::vector<Tri> tris;
	// start: a tetrahedron of extreme points
	int a = 0, b = 0, c = 0, d = 0; double best = 0, eps = 1e-6;
	if (p.size() < 4) p.assign(4, V3{});   // degenerate: no triangles
	for (int i = 0; i < (int)p.size(); i++) if (len(p[i] - p[a]) > best) { best = len(p[i] - p[a]); b = i; }
	best = 0; for (int i = 0; i < (int)p.size(); i++) { double x = len(cross(p[b] - p[a], p[i] - p[a])); if (x > best) { best = x; c = i; } }
	V3 n0 = norm(cross(p[b] - p[a], p[c] - p[a]));
	best = 0; for (int i = 0; i < (int)p.size(); i++) { double x = std::fabs(dot(n0, p[i] - p[a])); if (x > best) { best = x; d = i; } }
	if (best > eps) {
		V3 mid = (p[a] + p[b] + p[c] + p[d]) * 0.25;
		auto facing = [&](Tri t) { V3 n = cross(p[t[1]] - p[t[0]], p[t[2]] - p[t[0]]); return dot(n, p[t[0]] - mid) < 0 ? Tri{ t[0], t[2], t[1] } : t; };
		tris = { facing({ a, b, c }), facing({ a, b, d }), facing({ a, c, d }), facing({ b, c, d }) };
		for (int i = 0; i < (int)p.size(); i++) {
			if (i % 256 == 0) progress(prog, (double)i / p.size());
			std::vector<Tri> keep; std::map<std::pair<int, int>, int> edge;
			for (auto& t : tris) {
				V3 n = norm(cross(p[t[1]] - p[t[0]], p[t[2]] - p[t[0]]));
				if (dot(n, p[i] - p[t[0]]) > eps) for (int k = 0; k < 3; k++) edge[{ t[k], t[(k + 1) % 3] }]++;
				else keep.push_back(t);
			}
			if (keep.size() == tris.size()) continue;
			for (auto& e : edge) if (!edge.count({ e.first.second, e.first.first })) keep.push_back(Tri{ e.first.first, e.first.second, i });
			tris.swap(keep);
		}
	}
	std::map<int, int> remap;
	for (auto& t : tris) for (int k : t) { if (!remap.count(k)) { remap[k] = (int)hull.v.size(); hull.v.push_back(p[k]); } hull.tri.push_back(remap[k]); }
	LOCK;
	hull.fx = colorEffect(Color{ 0.5f, 0.5f, 0.5f, 1 });
	s->lods.resize(std::max<size_t>(s->lods.size(), 2));
	s->lods[1].bodies.assign(1, Body{ 0, { hull } });
	changed(s);
	progress(prog, 1);
}
