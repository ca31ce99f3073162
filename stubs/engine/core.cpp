// Stand-in for the native graphics engine: start-up, device caps, reference counting, math,
// textures, effects, sprites, scenes and render lists.
// Environment: GFX_ENGINE_FAIL=1 makes GfxInitialize fail with E_FAIL;
// GFX_HEADSET=oculus|openvr reports that headset as connected.
#include "gfx.h"
#include <cstdlib>
#include <strings.h>

std::recursive_mutex g_lock;
unsigned g_generation = 1;
static void* g_host;   // IGfxHost (COM: QueryInterface, AddRef, Release, OnError)
static std::u16string g_dataDir, g_font;
static int g_deviceType;

// ---- math ----
M4 identity() { M4 m{}; m.x.x = m.y.y = m.z.z = m.t.w = 1; return m; }
V4 mul(const M4& m, V4 v) {
	const V4* c = &m.x; double r[4];
	for (int i = 0; i < 4; i++) r[i] = (&c[0].x)[i] * (double)v.x + (&c[1].x)[i] * (double)v.y + (&c[2].x)[i] * (double)v.z + (&c[3].x)[i] * (double)v.w;
	return V4{ (float)r[0], (float)r[1], (float)r[2], (float)r[3] };
}
M4 mul(const M4& a, const M4& b) { return M4{ mul(a, b.x), mul(a, b.y), mul(a, b.z), mul(a, b.t) }; }
V3 xform(const M4& m, V3 p) { V4 r = mul(m, V4{ p.x, p.y, p.z, 1 }); double w = r.w != 0 ? r.w : 1; return v3(r.x / w, r.y / w, r.z / w); }
V3 xdir(const M4& m, V3 d) { V4 r = mul(m, V4{ d.x, d.y, d.z, 0 }); return V3{ r.x, r.y, r.z }; }
M4 inverse(const M4& m) {   // Gauss-Jordan on the 4x4 (element [row][col] = column col, row row)
	double a[4][8];
	for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { a[r][c] = (&(&m.x)[c].x)[r]; a[r][c + 4] = r == c; }
	for (int c = 0; c < 4; c++) {
		int p = c;
		for (int r = c + 1; r < 4; r++) if (std::fabs(a[r][c]) > std::fabs(a[p][c])) p = r;
		if (a[p][c] == 0) return identity();
		for (int k = 0; k < 8; k++) std::swap(a[c][k], a[p][k]);
		double d = a[c][c];
		for (int k = 0; k < 8; k++) a[c][k] /= d;
		for (int r = 0; r < 4; r++) if (r != c) { double f = a[r][c]; for (int k = 0; k < 8; k++) a[r][k] -= f * a[c][k]; }
	}
	M4 o;
	for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) (&(&o.x)[c].x)[r] = (float)a[r][c + 4];
	return o;
}
BBox emptyBox() { return BBox{ v3(1e30, 1e30, 1e30), v3(-1e30, -1e30, -1e30) }; }
bool valid(const BBox& b) { return b.min.x <= b.max.x && b.min.y <= b.max.y && b.min.z <= b.max.z; }
void grow(BBox& b, V3 p) {
	b.min = v3(std::fmin(b.min.x, p.x), std::fmin(b.min.y, p.y), std::fmin(b.min.z, p.z));
	b.max = v3(std::fmax(b.max.x, p.x), std::fmax(b.max.y, p.y), std::fmax(b.max.z, p.z));
}
void grow(BBox& b, const BBox& o) { if (valid(o)) { grow(b, o.min); grow(b, o.max); } }
void corners(const BBox& b, V3 c[8]) { for (int i = 0; i < 8; i++) c[i] = V3{ (i & 1 ? b.max : b.min).x, (i & 2 ? b.max : b.min).y, (i & 4 ? b.max : b.min).z }; }
BBox xform(const M4& m, const BBox& b) {
	BBox r = emptyBox(); if (!valid(b)) return r;
	V3 c[8]; corners(b, c);
	for (auto& p : c) grow(r, xform(m, p));
	return r;
}

// ---- reference counting, locks ----
void addRef(Obj* o) { if (o) { LOCK; o->refs++; } }
void release(Obj* o) { if (o) { LOCK; if (--o->refs <= 0) delete o; } }
API void RefCounted_AddRef(Obj* o) { addRef(o); }
API void RefCounted_Release(Obj* o) { release(o); }

bool RWLock::tryLock(bool write, bool wait) {
	std::unique_lock<std::mutex> l(m);
	auto me = std::this_thread::get_id();
	auto free = [&] { return depth == 0 ? (!write || readers == 0) : writer == me; };
	if (!free()) { if (!wait) return false; cv.wait(l, free); }
	if (write || (depth && writer == me)) { writer = me; depth++; } else readers++;
	return true;
}
void RWLock::unlock(bool write) {
	std::lock_guard<std::mutex> l(m);
	if (depth && (write || writer == std::this_thread::get_id())) { if (--depth == 0) writer = std::thread::id(); }
	else if (readers) readers--;
	cv.notify_all();
}

// ---- engine, device ----
static std::u16string u16(const char16_t* s) { return s ? std::u16string(s) : std::u16string(); }
void reportError(const char* msg, int severity) {   // called without holding g_lock
	void* host;
	{ LOCK; host = g_host; if (host) ((uint32_t(*)(void*))vfn(host, 1))(host); }
	if (!host) return;
	size_t n = strlen(msg);   // BSTR: 4-byte byte length, UTF-16 text, 2 zero bytes; points after the length
	char* b = (char*)calloc(1, 4 + 2 * n + 2);
	*(uint32_t*)b = (uint32_t)(2 * n);
	for (size_t i = 0; i < n; i++) ((char16_t*)(b + 4))[i] = (unsigned char)msg[i];
	((HRESULT(*)(void*, char16_t*, int32_t))vfn(host, 3))(host, (char16_t*)(b + 4), severity);
	((uint32_t(*)(void*))vfn(host, 2))(host);
	free(b);
}
static bool envIs(const char* name, const char* value) { const char* v = getenv(name); return v && !strcasecmp(v, value); }

API HRESULT GfxInitialize(const char16_t* dataDirectory, void* host, StaticSettings s) {
	LOCK;
	if (envIs("GFX_ENGINE_FAIL", "1")) return E_FAIL_;
	if (host) ((uint32_t(*)(void*))vfn(host, 1))(host);
	g_host = host;
	g_dataDir = u16(dataDirectory); g_font = u16(s.defaultFont); g_deviceType = s.deviceType;
	return S_OK_;
}
API void GfxShutdown() {
	LOCK;
	if (g_host) ((uint32_t(*)(void*))vfn(g_host, 2))(g_host);
	g_host = nullptr;
}
API BOOL OculusRiftConnected() { return envIs("GFX_HEADSET", "oculus"); }
API BOOL OpenVRConnected() { return envIs("GFX_HEADSET", "openvr"); }
API void GfxGetDeviceCaps(DeviceCaps* c) {
	*c = DeviceCaps{ 0xb000, g_deviceType == 3, 8, OculusRiftConnected(), 16384, {} };
	const char* d = "Stand-in device";
	for (int i = 0; d[i]; i++) c->deviceDesc[i] = d[i];
}

// ---- textures, effects, sprites ----
API Texture* Texture_CreateFromBitmap(TextureData d, const uint8_t* argb, int32_t stride) {
	LOCK;
	auto t = new Texture; t->data = d; t->data.fileName = nullptr;
	int w = d.width > 0 ? d.width : 0, h = d.height > 0 ? d.height : 0;
	t->pixels.resize((size_t)w * h);
	if (argb) for (int y = 0; y < h; y++) memcpy(&t->pixels[(size_t)y * w], argb + (ptrdiff_t)y * stride, 4 * (size_t)w);
	return t;
}
Effect::Effect(const EffectData& e) : d(e) { for (void** p = &d.pTexture; p <= &d.pCubeEnvMap; p++) addRef((Obj*)*p); }
Effect::~Effect() { for (void** p = &d.pTexture; p <= &d.pCubeEnvMap; p++) release((Obj*)*p); }
API Effect* Effect_CreateEffect(EffectData d) { LOCK; return new Effect(d); }
API EffectData Effect_GetData(Effect* e) { LOCK; return e ? e->d : EffectData{}; }

API Sprite* Sprite_CreateSprite(int32_t n, Texture* tex) { LOCK; auto s = new Sprite; s->tex = tex; s->elements.resize(n > 0 ? n : 0); return s; }
API void Sprite_SetElement(Sprite* s, int32_t i, SpriteElement e) {
	LOCK;
	if (s && i >= 0 && i < (int)s->elements.size()) { s->elements[i] = e; g_generation++; }
}

// ---- scenes ----
template <class T> static void removeRef(std::vector<Ref<T>>& v, T* p) { for (size_t i = 0; i < v.size(); i++) if (v[i].p == p) { v.erase(v.begin() + i); g_generation++; return; } }
template <class T> static void addUnique(std::vector<Ref<T>>& v, T* p) { if (!p) return; for (auto& r : v) if (r.p == p) return; v.push_back(Ref<T>(p)); g_generation++; }
API Scene* Scene_Create() { LOCK; return new Scene; }
API void Scene_AddRenderList(Scene* s, RenderList* rl) { LOCK; if (s) addUnique(s->lists, rl); }
API void Scene_RemoveRenderList(Scene* s, RenderList* rl) { LOCK; if (s) removeRef(s->lists, rl); }
API void Scene_AddSprite(Scene* s, Sprite* sp) { LOCK; if (s) addUnique(s->sprites, sp); }
API void Scene_RemoveSprite(Scene* s, Sprite* sp) { LOCK; if (s) removeRef(s->sprites, sp); }
static BBox cmdBox(const Cmd& c) { return c.hasBox ? c.box : c.shape ? shapeBox(c.shape, -1) : emptyBox(); }
API BOOL Scene_GetBoundingBox(Scene* s, BBox* box) {
	LOCK;
	*box = emptyBox();
	if (s) for (auto& rl : s->lists) walk(rl, [&](Cmd& c, const M4& m, int fl) { if (!(fl & RF_Hidden)) grow(*box, xform(m, cmdBox(c))); });
	return valid(*box);
}

// ---- render lists ----
API RenderList* RenderList_Create(int32_t type) { LOCK; auto r = new RenderList; r->type = type; return r; }
API WriteBuf* RenderList_BeginUpdate(RenderList* rl, BOOL full) {
	LOCK;
	auto w = new WriteBuf{ rl, {}, rl->states };
	if (!full) w->cmds = rl->cmds;
	return w;
}
API void RenderList_EndUpdate(RenderList* rl, WriteBuf* w) {
	LOCK;
	if (!w) return;
	rl->cmds.swap(w->cmds); rl->states.swap(w->states);
	delete w;
	g_generation++;
}
static Cmd& add(WriteBuf* w, int op, int id, int flags) { w->cmds.push_back(Cmd{ (decltype(Cmd::op))op }); auto& c = w->cmds.back(); c.id = id; c.flags = flags; return c; }
API void RenderList_AddPush(WriteBuf* w, int32_t id, int32_t flags, M4 m) { LOCK; add(w, Cmd::Push, id, flags).m = m; }
API void RenderList_AddPop(WriteBuf* w) { LOCK; add(w, Cmd::Pop, 0, 0); }
API void RenderList_AddShape(WriteBuf* w, int32_t id, int32_t flags, Shape* s, float alpha) { LOCK; auto& c = add(w, Cmd::Shape, id, flags); c.shape = s; c.alpha = alpha; }
template <class F> static bool each(WriteBuf* w, int id, int ops, F f) { bool any = false; for (auto& c : w->cmds) if (c.id == id && (ops >> c.op & 1)) { f(c); any = true; } return any; }
API void RenderList_ReplaceTransform(WriteBuf* w, int32_t id, M4 m) { LOCK; each(w, id, 1, [&](Cmd& c) { c.m = m; }); }
API BOOL RenderList_ReplaceShape(WriteBuf* w, int32_t id, Shape* s) { LOCK; return each(w, id, 2, [&](Cmd& c) { c.shape = s; c.hasBox = false; }); }
API void RenderList_ReplaceBoundingBox(WriteBuf* w, int32_t id, BBox b) { LOCK; each(w, id, 2, [&](Cmd& c) { c.box = b; c.hasBox = true; }); }
API void RenderList_ReplaceRenderFlags(WriteBuf* w, int32_t id, int32_t flags) { LOCK; each(w, id, 3, [&](Cmd& c) { c.flags = flags; }); }
API void RenderList_SetBoneMatrix(WriteBuf* w, int32_t id, int32_t i, M4 m) {
	LOCK;
	if (i >= 0) each(w, id, 3, [&](Cmd& c) { if ((int)c.bones.size() <= i) c.bones.resize(i + 1, identity()); c.bones[i] = m; });
}
API void RenderList_ClearRenderStates(WriteBuf* w) { LOCK; w->states.clear(); }
API void RenderList_AddRenderState(WriteBuf* w, int32_t id, int32_t shapeId, int32_t usage, int32_t viewId, int32_t type, Effect* fx) {
	LOCK; w->states.push_back(RState{ id, shapeId, usage, viewId, type, Ref<Effect>(fx), V4{} });
}
API void RenderList_AddRenderState2(WriteBuf* w, int32_t id, int32_t shapeId, int32_t usage, int32_t viewId, int32_t type, V4 plane) {
	LOCK; w->states.push_back(RState{ id, shapeId, usage, viewId, type, Ref<Effect>(), plane });
}
// Box of the item gfxId: the shapes added under that id and everything inside its push, in world
// space (global) or in the item's own frame.
API BOOL RenderList_GetBoundingBox(RenderList* rl, int32_t id, BOOL global, BBox* box) {
	LOCK;
	*box = emptyBox();
	std::vector<M4> stack{ identity() }; std::vector<int> ids{ INT32_MIN };
	bool found = false;
	for (auto& c : rl->cmds) {
		if (c.op == Cmd::Push) { stack.push_back(mul(stack.back(), c.m)); ids.push_back(c.id); found |= c.id == id; continue; }
		if (c.op == Cmd::Pop) { if (stack.size() > 1) { stack.pop_back(); ids.pop_back(); } continue; }
		int k = (int)ids.size() - 1;
		while (k > 0 && ids[k] != id) k--;
		if (c.id != id && k == 0) continue;
		found = true;
		const M4& frame = c.id == id ? stack.back() : stack[k];
		grow(*box, xform(global ? stack.back() : mul(inverse(frame), stack.back()), cmdBox(c)));
	}
	return found && valid(*box);
}
API BOOL RenderList_GetTransform(RenderList* rl, int32_t id, M4* m) {
	LOCK;
	std::vector<M4> stack{ identity() };
	for (auto& c : rl->cmds) {
		if (c.op == Cmd::Push) { stack.push_back(mul(stack.back(), c.m)); if (c.id == id) { *m = stack.back(); return 1; } }
		else if (c.op == Cmd::Pop && stack.size() > 1) stack.pop_back();
	}
	*m = identity();
	return 0;
}

// Test read-back: number of commands (push, shape, pop) in a render list.
API int32_t Test_RenderListCommandCount(RenderList* rl) { LOCK; return rl ? (int32_t)rl->cmds.size() : 0; }
// Test read-back: render state types of a render list (up to max), returns their count.
API int32_t Test_RenderListStates(RenderList* rl, int32_t* types, int32_t max) { LOCK; int n = 0; for (auto& s : rl->states) { if (n < max) types[n] = s.type; n++; } return n; }
// Test read-back: flags of the commands of item id and its bone count (-1: no such item).
API int32_t Test_RenderListItem(RenderList* rl, int32_t id, int32_t* flags) {
	LOCK; int n = -1; *flags = 0;
	for (auto& c : rl->cmds) if (c.id == id && c.op != Cmd::Pop) { *flags |= c.flags; n = std::max(n, (int)c.bones.size()); }
	return n;
}
// Test read-back: bone matrix i of item id.
API BOOL Test_RenderListBone(RenderList* rl, int32_t id, int32_t i, M4* m) {
	LOCK; for (auto& c : rl->cmds) if (c.id == id && i >= 0 && i < (int)c.bones.size()) { *m = c.bones[i]; return 1; }
	return 0;
}
API int32_t Test_RefCount(Obj* o) { LOCK; return o ? o->refs : 0; }
API uint32_t Test_TexturePixel(Texture* t, int32_t x, int32_t y) { LOCK; int w = t ? t->data.width : 0; return t && x >= 0 && x < w && y >= 0 && (size_t)(y * w + x) < t->pixels.size() ? t->pixels[y * w + x] : 0; }
API BOOL Test_SpriteElement(Sprite* s, int32_t i, SpriteElement* out) { LOCK; if (!s || i < 0 || i >= (int)s->elements.size()) return 0; *out = s->elements[i]; return 1; }
