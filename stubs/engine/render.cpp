// Stand-in for the native graphics engine: renderers (view, bitmap), view data, a plain ARGB
// image per renderer (background gradient, floor, the projected box of every visible body in its
// colour or a colour key, sprites, rubber band), picking, collision queries and VR state.
#include "gfx.h"
#include <algorithm>
#include <chrono>
#include <thread>

struct Renderer {
	bool bitmap = false, transparent = false, ovrDebug = false;
	WindowSettings ws{}; Ref<Scene> scene; Camera cam{}; ViewSettings vs{}; std::vector<LightData> lights;
	int rubber[4]{}, stereo = 0; StereoSettings stereoSettings{}; ViewData vd{}; unsigned lastGen = 0;
	std::vector<uint32_t> px; std::vector<float> depth; PickSet keys;   // colour key k -> keys.results[k - 1]
	Ref<Shape> ctrlShape; M4 ctrlTf{}; Ref<RenderList> ctrlLists[2];
	int sets[5]{};   // test read-back: pushes of window settings, view settings, camera, lights, rubber band
	std::chrono::steady_clock::time_point nextFrame;   // stereo: when a headset would take the next frame
};
static uint32_t g_ovrInput; static VRTracking g_tracking; static bool g_hasTracking;
static float g_haptic[2]; static int g_hapticCount;
static int g_ovrRecenters, g_ovrDebugToggles, g_ctrlShapeSets; static StereoSettings g_stereoSettings;

// ---- view data ----
static void calcView(Renderer& r) {
	double W = std::max(r.ws.width, 1), H = std::max(r.ws.height, 1), aspect = W / H;
	const Camera& c = r.cam;
	V3 f = norm(len(c.lookDir) > 0 ? c.lookDir : c.lookAt - c.lookFrom);
	if (len(f) == 0) f = V3{ 0, 0, -1 };
	V3 up = c.up, x = cross(f, up);
	if (len(x) < 1e-9 * len(up) || len(up) == 0) x = cross(f, std::fabs(f.z) < 0.9 ? V3{ 0, 0, 1 } : V3{ 0, 1, 0 });
	x = norm(x); V3 y = cross(x, f), e = c.lookFrom;
	M4 v{ V4{ x.x, y.x, -f.x, 0 }, V4{ x.y, y.y, -f.y, 0 }, V4{ x.z, y.z, -f.z, 0 }, V4{ (float)-dot(x, e), (float)-dot(y, e), (float)dot(f, e), 1 } };
	double fov = (c.fov > 0 && c.fov < 180 ? c.fov : 45) * M_PI / 180;
	double t = W > H ? std::tan(fov / 2) / aspect : std::tan(fov / 2);   // the field of view spans the longer side
	double dist = len(c.lookAt - c.lookFrom); if (dist <= 0) dist = 1000;
	// near and far enclose the scene (and the floor) as seen from the eye
	BBox b = emptyBox();
	if (r.scene) for (auto& rl : r.scene->lists) walk(rl, [&](Cmd& cmd, const M4& m, int fl) { if (!(fl & RF_Hidden) && cmd.shape) grow(b, xform(m, cmd.hasBox ? cmd.box : shapeBox(cmd.shape, -1))); });
	if (r.vs.showFloor) grow(b, r.vs.floorSize);
	double n = dist * 0.01, fa = dist * 100;
	if (valid(b)) {
		V3 cs[8]; corners(b, cs); n = 1e30; fa = -1e30;
		for (auto& p : cs) { double d = -xform(v, p).z; n = std::min(n, d); fa = std::max(fa, d); }
		double margin = 0.01 * (fa - n) + 1; n -= margin; fa += margin;
	}
	M4 p{};
	if (c.projection == PROJ_Parallel) {
		if (fa < n + 1) fa = n + 1;
		double hh = 0.75 * dist * t;   // the project's MathUtils.HeightFromPersp: 1.5 times the half height
		p.x.x = (float)(1 / (hh * aspect)); p.y.y = (float)(1 / hh); p.z.z = (float)(-1 / (fa - n)); p.t.z = (float)(-n / (fa - n)); p.t.w = 1;
	} else {
		fa = std::max(fa, 1.0); n = std::max(n, fa * 1e-5);
		p.x.x = (float)(1 / (t * aspect)); p.y.y = (float)(1 / t); p.z.z = (float)(fa / (n - fa)); p.z.w = -1; p.t.z = (float)(n * fa / (n - fa));
	}
	r.vd = ViewData{ (float)(2 * t / H), p, v, 0, 0, f };
}

API Renderer* CreateViewRenderer() { return new Renderer; }
API Renderer* CreateBitmapRenderer() { auto r = new Renderer; r->bitmap = true; return r; }
API void DeleteRenderer(Renderer* r) { LOCK; delete r; }
API HRESULT Renderer_SetWindowSettings(Renderer* r, WindowSettings ws) {
	LOCK;
	if (!r || ws.width < 0 || ws.height < 0 || ws.width > 16384 || ws.height > 16384) return E_INVALIDARG_;
	ws.multiSampleCount = std::min(std::max(ws.multiSampleCount, 1), 8);
	r->ws = ws; calcView(*r); r->sets[0]++;
	return S_OK_;
}
API void Renderer_SetScene(Renderer* r, Scene* s) { LOCK; r->scene = s; r->lastGen = 0; }
API void Renderer_SetCamera(Renderer* r, Camera c) { LOCK; r->cam = c; calcView(*r); r->lastGen = 0; r->sets[2]++; }
API void Renderer_SetViewSettings(Renderer* r, ViewSettings vs) { LOCK; r->vs = vs; r->lastGen = 0; r->sets[1]++; }
API void Renderer_SetLights(Renderer* r, int32_t n, const LightData* l) { LOCK; r->lights.assign(l, l + std::max(n, 0)); r->lastGen = 0; r->sets[3]++; }
API void Renderer_SetRubberband(Renderer* r, int32_t l, int32_t t, int32_t rt, int32_t b) { LOCK; r->rubber[0] = l; r->rubber[1] = t; r->rubber[2] = rt; r->rubber[3] = b; r->lastGen = 0; r->sets[4]++; }
API void BitmapRenderer_SetTransparent(Renderer* r, BOOL t) { LOCK; r->transparent = t; }
API void Renderer_BeforeRedraw(Renderer* r, BOOL* need) { LOCK; *need = r->lastGen != g_generation; }
API void Renderer_CalcViewData(Renderer* r) { LOCK; calcView(*r); }
API void Renderer_GetViewData(Renderer* r, ViewData* d) { LOCK; *d = r->vd; }
API void Renderer_SetStereoMode(Renderer* r, int32_t mode, StereoSettings s) {
	if ((mode == 2 && !OculusRiftConnected()) || (mode == 3 && !OpenVRConnected())) { reportError("Stereo mode unavailable: no headset connected", 2); mode = 0; }
	LOCK; r->stereo = mode; r->stereoSettings = g_stereoSettings = s; r->lastGen = 0;
}

// ---- render states ----
static bool hiddenByState(RenderList* rl, int id, int viewId) {
	for (auto& s : rl->states) if (s.type == RS_Hide && s.gfxId == id && (s.viewId < 0 || s.viewId == viewId)) return true;
	return false;
}
static Effect* stateEffect(RenderList* rl, int id, int bodyId, int viewId) {
	for (auto& s : rl->states)
		if (s.fx && s.gfxId == id && (s.shapeId < 0 || s.shapeId == bodyId) && (s.viewId < 0 || s.viewId == viewId) && (s.type & (RS_Highlight | RS_Effect | RS_Transparent))) return s.fx;
	return nullptr;
}

// ---- image ----
static uint32_t argb(Color c, float alpha = 1) {
	auto b = [](double v) { return (uint32_t)(std::min(std::max(v, 0.0), 1.0) * 255 + 0.5); };
	return b(c.a * alpha) << 24 | b(c.r) << 16 | b(c.g) << 8 | b(c.b);
}
static void fill(Renderer& r, int x0, int y0, int x1, int y1, float z, uint32_t c) {
	int W = r.ws.width, H = r.ws.height, a = c >> 24;
	x0 = std::max(x0, 0); y0 = std::max(y0, 0); x1 = std::min(x1, W - 1); y1 = std::min(y1, H - 1);
	for (int y = y0; y <= y1; y++) for (int x = x0; x <= x1; x++) {
		size_t i = (size_t)y * W + x;
		if (z > r.depth[i]) continue;
		if (a == 255) { r.px[i] = c; r.depth[i] = z; continue; }
		uint32_t d = r.px[i], o = std::max(a, (int)(d >> 24)) << 24;   // blend over
		for (int s = 0; s < 24; s += 8) o |= (((c >> s & 255) * a + (d >> s & 255) * (255 - a)) / 255) << s;
		r.px[i] = o;
	}
}
// Fills the screen rectangle of a world box; false when it is not in view.
static bool drawBox(Renderer& r, const M4& vp, const BBox& b, uint32_t c) {
	if (!valid(b)) return false;
	V3 cs[8]; corners(b, cs);
	double x0 = 1e30, y0 = 1e30, x1 = -1e30, y1 = -1e30, z = 1e30;
	for (auto& p : cs) {
		V4 h = mul(vp, V4{ p.x, p.y, p.z, 1 });
		if (h.w <= 1e-9) continue;
		double sx = (h.x / h.w + 1) / 2 * r.ws.width, sy = (1 - h.y / h.w) / 2 * r.ws.height;
		x0 = std::min(x0, sx); x1 = std::max(x1, sx); y0 = std::min(y0, sy); y1 = std::max(y1, sy); z = std::min(z, (double)h.z / h.w);
	}
	if (z > 1 || x0 >= r.ws.width || y0 >= r.ws.height || x1 < 0 || y1 < 0) return false;
	fill(r, (int)std::floor(x0), (int)std::floor(y0), std::max((int)std::ceil(x1) - 1, (int)std::floor(x0)), std::max((int)std::ceil(y1) - 1, (int)std::floor(y0)), (float)std::max(z, 0.0), c);
	return true;
}
static void drawShape(Renderer& r, const M4& vp, RenderList* rl, Cmd& cmd, Shape* s, const M4& m, int flags) {
	bool key = flags & RD_ColorKeying;
	auto& bodies = s->mesh().bodies;
	Body extra{ -1, { Face() } };   // particles: their extent only
	for (size_t i = 0; i < bodies.size() + (bodies.empty() && valid(s->extra)); i++) {
		Body& b = i < bodies.size() ? bodies[i] : extra;
		BBox box = emptyBox(); Face* first = nullptr;
		for (auto& f : b.faces) {
			if ((flags & RD_HideMarkups) && (f.pickType & PT_Markup)) continue;
			if (!first) first = &f;
			for (auto& p : f.v) grow(box, xform(m, p));
		}
		if (!first) continue;
		if (&b == &extra) box = xform(m, s->extra);
		if (cmd.hasBox && bodies.size() == 1 && s->children.empty()) box = xform(m, cmd.box);
		V4 cp = r.vs.clipPlane; V3 cs[8]; corners(box, cs); int below = 0;
		if (r.vs.enableClipPlane) for (auto& p : cs) below += cp.x * p.x + cp.y * p.y + cp.z * p.z + cp.w < 0;
		if (below == 8) continue;
		Effect* fx = (flags & RD_NoRenderStates) ? nullptr : stateEffect(rl, cmd.id, b.id, r.ws.viewId);
		if (!fx) fx = faceEffect(*first);
		uint32_t c;
		if (key) {
			V3 mid = (box.min + box.max) * 0.5;
			r.keys.results.push_back(PickResult{ cmd.id, b.id, -1, first->pickType, mid, 1, (float)len(mid - r.cam.lookFrom), 0, fx });
			r.keys.effects.push_back(Ref<Effect>(fx));
			c = 0xFF000000u | (uint32_t)r.keys.results.size();
		}
		else c = argb(fx ? fx->d.material.dif : faceColor(*first), cmd.alpha);
		drawBox(r, vp, box, c);
	}
	for (auto& ch : s->children) drawShape(r, vp, rl, cmd, ch, m, flags);
}
API void Render(Renderer* rp, int32_t flags, int32_t lists, float) {
	// In a stereo mode frames are paced at a headset's 90 Hz, waited out without the lock.
	std::chrono::steady_clock::time_point next;
	{ LOCK; if (rp->stereo) next = rp->nextFrame = std::max(rp->nextFrame + std::chrono::microseconds(11111), std::chrono::steady_clock::now()); }
	std::this_thread::sleep_until(next);
	LOCK;
	Renderer& r = *rp;
	calcView(r);
	int W = r.ws.width, H = r.ws.height;
	bool key = flags & RD_ColorKeying, clear = key || (r.bitmap && r.transparent);
	r.px.assign((size_t)W * H, 0); r.depth.assign((size_t)W * H, 2.f);
	r.keys.results.clear(); r.keys.effects.clear();
	for (int y = 0; y < H && !key; y++) {
		float t = H > 1 ? (float)y / (H - 1) : 0;
		Color a = r.vs.bgTop, b = r.vs.bgBottom, c{ a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, 1 };
		std::fill(r.px.begin() + (size_t)y * W, r.px.begin() + (size_t)(y + 1) * W, argb(c) & (clear ? 0xFFFFFFu : 0xFFFFFFFFu));
	}
	M4 vp = mul(r.vd.projectionTf, r.vd.viewTf);
	if (r.vs.showFloor && !key) drawBox(r, vp, r.vs.floorSize, argb(r.vs.floorColor));
	std::vector<RenderList*> rls;
	if (r.scene) for (auto& rl : r.scene->lists) if (rl->type & lists) rls.push_back(rl);
	if (r.stereo == 3) for (auto& rl : r.ctrlLists) if (rl) rls.push_back(rl);
	for (auto rl : rls)
		walk(rl, [&](Cmd& c, const M4& m, int fl) {
			if (!(fl & RF_Hidden) && c.shape && ((flags & RD_NoRenderStates) || !hiddenByState(rl, c.id, r.ws.viewId))) drawShape(r, vp, rl, c, c.shape, m, flags);
		});
	if (!key && !(flags & RD_NoOverlays) && r.vs.showScreenSprites && r.scene)
		for (auto& s : r.scene->sprites) for (auto& e : s->elements)
			if (e.size.u > 0 && e.size.v > 0) fill(r, (int)e.position.u, (int)e.position.v, (int)(e.position.u + e.size.u) - 1, (int)(e.position.v + e.size.v) - 1, -1, argb(e.color));
	int* rb = r.rubber;
	if (!key && !r.bitmap && rb[2] > rb[0] && rb[3] > rb[1]) {
		uint32_t k = 0xFF000000;
		fill(r, rb[0], rb[1], rb[2], rb[1], -1, k); fill(r, rb[0], rb[3], rb[2], rb[3], -1, k);
		fill(r, rb[0], rb[1], rb[0], rb[3], -1, k); fill(r, rb[2], rb[1], rb[2], rb[3], -1, k);
	}
	r.lastGen = g_generation;
}
API void Renderer_GetBitmapData(Renderer* r, uint8_t* dest, int32_t stride) {
	LOCK;
	int W = r->ws.width;
	if (r->px.size() == (size_t)W * r->ws.height)
		for (int y = 0; y < r->ws.height; y++) memcpy(dest + (ptrdiff_t)y * stride, &r->px[(size_t)y * W], 4 * (size_t)W);
}
API BOOL Renderer_FindColorKey(Renderer* r, int32_t key, PickResult* out) {
	LOCK;
	if (!r || key < 1 || key > (int)r->keys.results.size()) { *out = PickResult{}; return 0; }
	*out = r->keys.results[key - 1];
	return 1;
}

// ---- picking ----
static bool rayTri(const Ray& ray, V3 a, V3 b, V3 c, bool cull, double& t) {   // Moeller-Trumbore
	V3 e1 = b - a, e2 = c - a, p = cross(ray.d, e2);
	double det = dot(e1, p);
	if (std::fabs(det) < 1e-12 || (cull && dot(cross(e1, e2), ray.d) > 0)) return false;
	V3 s = ray.o - a; double u = dot(s, p) / det;
	if (u < 0 || u > 1) return false;
	V3 q = cross(s, e1); double v = dot(ray.d, q) / det;
	if (v < 0 || u + v > 1) return false;
	t = dot(e2, q) / det;
	return t >= 0;
}
// Distance between the ray (t >= 0) and the segment a-b; t and the closest segment point returned.
static double raySeg(const Ray& ray, V3 a, V3 b, double& t, V3& q) {
	V3 u = norm(ray.d), v = b - a, w = ray.o - a;
	double A = dot(v, v), B = dot(u, v), D = dot(u, w), E = dot(v, w), den = A - B * B, s;
	s = A <= 0 ? 0 : den > 1e-12 ? std::min(std::max((E - B * D) / den, 0.0), 1.0) : 0;
	t = std::max(dot(a + v * s - ray.o, u), 0.0);
	s = A <= 0 ? 0 : std::min(std::max(dot(ray.o + u * t - a, v) / A, 0.0), 1.0);
	q = a + v * s;
	return len(ray.o + u * t - q);
}
void pickShape(Shape* s, const M4& m, const RayQuery& q, int gfxId, PickSet& out) {
	Ray ray{ q.ray.o, norm(q.ray.d) };
	for (auto& b : s->mesh().bodies) for (auto& f : b.faces) {
		if (!(f.pickType & q.filter)) continue;
		std::vector<V3> w(f.v.size());
		for (size_t i = 0; i < w.size(); i++) w[i] = xform(m, f.v[i]);
		double best = 1e300, t; V3 hit{}, pt;
		auto seg = [&](V3 a, V3 c) { if (raySeg(ray, a, c, t, pt) <= q.radius + t * q.sinAngle && t < best) { best = t; hit = pt; } };
		for (size_t i = 0; i + 2 < f.tri.size(); i += 3)
			if (rayTri(ray, w[f.tri[i]], w[f.tri[i + 1]], w[f.tri[i + 2]], q.cull, t) && t < best) { best = t; hit = ray.o + ray.d * t; }
		if (best == 1e300 && q.radiusForSurf) for (size_t i = 0; i + 2 < f.tri.size(); i += 3) for (int k = 0; k < 3; k++) seg(w[f.tri[i + k]], w[f.tri[i + (k + 1) % 3]]);
		for (size_t i = 0; i + 1 < f.wire.size(); i += 2) seg(w[f.wire[i]], w[f.wire[i + 1]]);
		if (f.tri.empty() && f.wire.empty()) for (auto& p : w) seg(p, p);
		if (best < 1e300) out.results.push_back(PickResult{ gfxId, b.id, f.id, f.pickType, hit, 1, (float)best, (f.pickType & PT_Markup) != 0, f.fx }), out.effects.push_back(f.fx);
	}
	for (auto& c : s->children) pickShape(c, m, q, gfxId, out);
}
static std::vector<RenderList*> pickLists(Scene* s, Renderer* r, int lists) {
	std::vector<RenderList*> v;
	if (s) for (auto& rl : s->lists) if (rl->type & lists) v.push_back(rl);
	(void)r;
	return v;
}
static PickSet* sorted(PickSet* ps) {
	std::vector<size_t> idx(ps->results.size()); for (size_t i = 0; i < idx.size(); i++) idx[i] = i;
	std::stable_sort(idx.begin(), idx.end(), [&](size_t a, size_t b) { return ps->results[a].distance < ps->results[b].distance; });
	std::vector<PickResult> r; for (size_t i : idx) r.push_back(ps->results[i]);
	ps->results.swap(r); ps->refs = 1;
	return ps;
}
API PickSet* Pick_PickRay(Scene* s, Renderer* r, PickRay ray, int32_t filter, int32_t flags, int32_t lists) {
	LOCK;
	auto ps = new PickSet;
	RayQuery q{ ray.ray, ray.radius, ray.projection == PROJ_Perspective ? ray.sinAngle : 0, ray.useRadiusForSurf != 0, ray.backFaceCull || (flags & RF_FrontFacing), filter };
	int view = r ? r->ws.viewId : 0;
	for (auto rl : pickLists(s, r, lists))
		walk(rl, [&](Cmd& c, const M4& m, int fl) { if (!(fl & RF_Hidden) && c.shape && !hiddenByState(rl, c.id, view)) pickShape(c.shape, m, q, c.id, *ps); });
	return sorted(ps);
}
// Bodies whose world box reaches into the volume of the five planes (inside = the side of a point
// far along the corner rays).
static void pickBodies(Shape* s, const M4& m, int gfxId, int filter, const V4* pl, PickSet& out) {
	for (auto& b : s->mesh().bodies) {
		BBox box = emptyBox(); Face* hit = nullptr;
		for (auto& f : b.faces) { for (auto& p : f.v) grow(box, xform(m, p)); if (!hit && (f.pickType & filter)) hit = &f; }
		if (!hit || !valid(box)) continue;
		V3 cs[8]; corners(box, cs); bool in = true;
		for (int k = 0; k < 5 && in; k++) { int n = 0; for (auto& p : cs) n += pl[k].x * p.x + pl[k].y * p.y + pl[k].z * p.z + pl[k].w >= 0; in = n > 0; }
		if (!in) continue;
		V3 mid = (box.min + box.max) * 0.5;
		out.results.push_back(PickResult{ gfxId, b.id, -1, hit->pickType, mid, 1, (float)std::fabs(pl[4].x * mid.x + pl[4].y * mid.y + pl[4].z * mid.z + pl[4].w), 0, hit->fx });
		out.effects.push_back(hit->fx);
	}
	for (auto& c : s->children) pickBodies(c, m, gfxId, filter, pl, out);
}
API PickSet* Pick_PickBox(Scene* s, Renderer* r, PickBox box, int32_t filter, int32_t, int32_t lists) {
	LOCK;
	auto ps = new PickSet;
	V3 in{};
	for (auto& ray : box.ray) in = in + (ray.o + norm(ray.d) * 1e7) * 0.25;
	for (auto& p : box.plane) if (p.x * in.x + p.y * in.y + p.z * in.z + p.w < 0) p = V4{ -p.x, -p.y, -p.z, -p.w };
	int view = r ? r->ws.viewId : box.viewId;
	for (auto rl : pickLists(s, r, lists))
		walk(rl, [&](Cmd& c, const M4& m, int fl) { if (!(fl & RF_Hidden) && c.shape && !hiddenByState(rl, c.id, view)) pickBodies(c.shape, m, c.id, filter, box.plane, *ps); });
	return sorted(ps);
}
API BOOL Pick_NextResult(PickSet* ps, PickResult* out) {
	LOCK;
	if (!ps || ps->next >= ps->results.size()) { *out = PickResult{}; return 0; }
	*out = ps->results[ps->next++];
	return 1;
}
API BOOL Pick_ClosestResult(PickSet* ps, PickResult* out) { LOCK; if (ps) ps->next = 0; return Pick_NextResult(ps, out); }
API BOOL Pick_PickShape(Shape* s, M4 tf, PickRay ray, PickResult* out) {
	LOCK;
	PickSet ps; ps.refs = 1;
	if (s) pickShape(s, tf, RayQuery{ ray.ray, ray.radius, ray.projection == PROJ_Perspective ? ray.sinAngle : 0, ray.useRadiusForSurf != 0, ray.backFaceCull != 0, -1 }, 0, ps);
	sorted(&ps);
	*out = ps.results.empty() ? PickResult{} : ps.results[0];
	return !ps.results.empty();
}

// ---- collision (world-space bounding boxes, mm) ----
static BBox worldBox(Shape* s, int childId, const M4& m) { return s ? xform(m, shapeBox(s, childId)) : emptyBox(); }
// Closest points of two boxes: per axis the middle of the overlap, else the facing sides.
static double boxDistance(const BBox& a, const BBox& b, V3& pa, V3& pb) {
	if (!valid(a) || !valid(b)) return -1;
	for (int i = 0; i < 3; i++) {
		float amin = (&a.min.x)[i], amax = (&a.max.x)[i], bmin = (&b.min.x)[i], bmax = (&b.max.x)[i];
		float& x = (&pa.x)[i], &y = (&pb.x)[i];
		if (amax < bmin) { x = amax; y = bmin; }
		else if (bmax < amin) { x = amin; y = bmax; }
		else x = y = (std::max(amin, bmin) + std::min(amax, bmax)) / 2;
	}
	return len(pa - pb);
}
API CollisionResult CollisionDetector_Intersect(Shape* s0, M4 tf0, Shape* s1, M4 tf1, float nearMiss, BOOL) {
	LOCK;
	CollisionResult r{};
	double d = boxDistance(worldBox(s0, -1, tf0), worldBox(s1, -1, tf1), r.point1, r.point2);
	r.distance = (float)d;
	r.type = d < 0 ? 0 : d == 0 ? 2 : d <= nearMiss ? 1 : 0;
	return r;
}
API int32_t CollisionDetector_Intersect2(Shape* s0, M4 tf0, Shape* s1, M4 tf1, float nearMiss, BOOL fast) { return CollisionDetector_Intersect(s0, tf0, s1, tf1, nearMiss, fast).type; }
API float CollisionDetector_Distance(Shape* s0, int32_t c0, M4 tf0, V3* p0, Shape* s1, int32_t c1, M4 tf1, V3* p1, float threshold) {
	LOCK;
	*p0 = *p1 = V3{};
	double d = boxDistance(worldBox(s0, c0, tf0), worldBox(s1, c1, tf1), *p0, *p1);
	return (float)(threshold > 0 && d > threshold ? -1 : d);
}
API float CollisionDetector_PointDistance(V3 p, Shape* s, int32_t childId, M4 tf, V3* hit, V3* normal, float threshold) {
	LOCK;
	BBox b = worldBox(s, childId, tf);
	*hit = *normal = V3{};
	if (!valid(b)) return -1;
	for (int i = 0; i < 3; i++) (&hit->x)[i] = std::min(std::max((&p.x)[i], (&b.min.x)[i]), (&b.max.x)[i]);
	double d = len(p - *hit);
	if (d > 0) *normal = norm(p - *hit);
	else {   // inside: the nearest side's outward direction
		double best = 1e30;
		for (int i = 0; i < 6; i++) { double e = i < 3 ? (&p.x)[i] - (&b.min.x)[i] : (&b.max.x)[i - 3] - (&p.x)[i - 3]; if (e < best) { best = e; *normal = V3{}; (&normal->x)[i % 3] = i < 3 ? -1.f : 1.f; } }
	}
	return (float)(threshold > 0 && d > threshold ? -1 : d);
}
// None, Partial or Inside: the shape's world box against the box placed by boxTf.
API int32_t CollisionDetector_IntersectVolume(Shape* s, M4 tf, BBox box, M4 boxTf) {
	LOCK;
	BBox local = xform(inverse(boxTf), worldBox(s, -1, tf));
	if (!valid(local) || !valid(box)) return 0;
	bool inside = true;
	for (int i = 0; i < 3; i++) {
		float lo = (&local.min.x)[i], hi = (&local.max.x)[i], bl = (&box.min.x)[i], bh = (&box.max.x)[i];
		if (hi < bl || lo > bh) return 0;
		inside &= lo >= bl && hi <= bh;
	}
	return inside ? 2 : 1;
}

// ---- VR ----
API uint32_t ViewRenderer_OvrGetInputState(Renderer*) { LOCK; return g_ovrInput; }
API void ViewRenderer_OvrRecenterPose(Renderer* r) { LOCK; r->lastGen = 0; g_ovrRecenters++; }   // no tracked pose to recenter: just redraw
API void ViewRenderer_OvrToggleDebugDisplay(Renderer* r) { LOCK; r->ovrDebug = !r->ovrDebug; r->lastGen = 0; g_ovrDebugToggles++; }
// Tracking: what Test_SetVrState gave, else the headset at the camera and no controllers.
API void ViewRenderer_OpenVRGetTrackingData(Renderer* r, VRTracking* t) {
	LOCK;
	if (g_hasTracking) { *t = g_tracking; return; }
	*t = VRTracking{}; t->head = inverse(r->vd.viewTf); t->left.transform = t->right.transform = identity(); t->idle = 1;
}
API void ViewRenderer_OpenVRSetControllerShape(Renderer* r, int32_t, Shape* s, M4 tf) { LOCK; r->ctrlShape = s; r->ctrlTf = tf; r->lastGen = 0; g_ctrlShapeSets++; }
API void ViewRenderer_OpenVRHapticFeedback(Renderer*, float l, float rt) { LOCK; g_haptic[0] = l; g_haptic[1] = rt; g_hapticCount++; }
API void ViewRenderer_OpenVRSetControllerRenderLists(Renderer* r, RenderList* l, RenderList* rt) { LOCK; r->ctrlLists[0] = l; r->ctrlLists[1] = rt; r->lastGen = 0; }

// ---- test access (no output of the project shows these) ----
API BOOL Test_RendererInfo(Renderer* r, Camera* cam, ViewSettings* vs, int32_t* numLights, int32_t* stereoMode) {
	LOCK;
	if (!r) return 0;
	*cam = r->cam; *vs = r->vs; *numLights = (int32_t)r->lights.size(); *stereoMode = r->stereo;
	return 1;
}
API int32_t Test_LastHaptics(float* left, float* right) { LOCK; *left = g_haptic[0]; *right = g_haptic[1]; return g_hapticCount; }
API void Test_SetVrState(uint32_t ovrInput, const VRTracking* t) { LOCK; g_ovrInput = ovrInput; g_hasTracking = t != nullptr; if (t) g_tracking = *t; }
// Also the controller shapes set and the stereo settings last given to any renderer.
API int32_t Test_OvrCounts(int32_t* debugToggles, int32_t* ctrlShapes, StereoSettings* stereo) { LOCK; *debugToggles = g_ovrDebugToggles; *ctrlShapes = g_ctrlShapeSets; *stereo = g_stereoSettings; return g_ovrRecenters; }
// Pushes per kind (the order of Renderer::sets), the window size (2) and the rubber band (4).
API void Test_RendererPushes(Renderer* r, int32_t* counts, int32_t* size, int32_t* rubber) {
	LOCK; for (int i = 0; i < 5; i++) counts[i] = r->sets[i];
	size[0] = r->ws.width; size[1] = r->ws.height; for (int i = 0; i < 4; i++) rubber[i] = r->rubber[i];
}
