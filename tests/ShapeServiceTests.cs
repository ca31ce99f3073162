/*
 * Tests shapes, textures and collision through the graphics service, using native test hooks.
 * Test_RefCount and Test_TexturePixel read engine state directly. Recorder, a MemoryStream that
 * logs the size of each Read and Write request, shows how shapes stream in blocks. Box gives a
 * fresh 0.1 m cube from the origin, and expected distances, bounds and coordinates are worked from
 * that cube in metres. The texture test empties the texture service's static lists by reflection
 * and puts their entries back in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class ShapeServiceTests
	{
		[DllImport("GfxEngine")] static extern int Test_RefCount(IntPtr obj);
		[DllImport("GfxEngine")] static extern uint Test_TexturePixel(IntPtr texture, int x, int y);

		class Recorder : MemoryStream
		{
			public List<int> Sizes = new List<int>();
			public Recorder() { }
			public Recorder(byte[] b) : base(b) { }
			/// <summary>
			/// The logged count is the size requested, not the number of bytes Read actually
			/// returns.
			/// </summary>
			public override void Write(byte[] b, int o, int c) { Sizes.Add(c); base.Write(b, o, c); }
			public override int Read(byte[] b, int o, int c) { Sizes.Add(c); return base.Read(b, o, c); }
		}

		static GfxGeoShape Box() => (GfxGeoShape)Harness.LoadBox(0.1);
		static Matrix4 Move(double x, double y, double z) => new Matrix4(new Vector3(x, y, z));

		[Fact]
		public void ShapeClonesLocksAndSetsEffects()
		{
			GfxGeoShape box = Box();
			var clone = (GfxGeoShape)box.Clone();
			// The clone is moved 1 m in x. Its bounds reach 1.1 while the original stays at 0.1,
			// so the clone's geometry is separate.
			clone.ApplyTransform(-1, Move(1, 0, 0));
			Assert.Equal(1.1, clone.GetBoundingBox(-1).max.x, 6);
			Assert.Equal(0.1, box.GetBoundingBox(-1).max.x, 6);
			clone.Dispose();

			// This wrapper shares the box's native shape, so an effect set through it is read back
			// through the box.
			var plain = new GfxShape(box.NativeShape);
			plain.SetEffect(-1, 0, new Material(Color.Red));
			Assert.Equal(Color.Red.ToArgb(), box.GetEffect(-1, 0).Diffuse.ToArgb());
			plain.Dispose();

			// Skipped under another's write lock; the try-lock is let go.
			var held = new ManualResetEvent(false);
			var go = new ManualResetEvent(false);
			// This task holds the write lock until go is set. Meanwhile DeleteBuffers on another
			// thread must return within 5 s.
			Task holder = Task.Run(() => { using (box.Lock(true)) { held.Set(); go.WaitOne(); } });
			held.WaitOne();
			Assert.True(Task.Run(() => box.DeleteBuffers()).Wait(5000));
			go.Set();
			holder.Wait();
			box.DeleteBuffers();
			// A fresh write lock can be taken once the holder has finished and DeleteBuffers has
			// run again, which shows the try-lock was let go.
			Assert.True(Task.Run(() => { using (box.Lock(true)) { } }).Wait(5000));
			box.Dispose();
		}

		[Fact]
		public void GeoShapeSavesAndLoadsBackInBlocksWithProgress()
		{
			// Eight copies of the box's LOD: more than one block.
			byte[] one = Harness.BoxStream(0.1).ToArray();
			var input = new MemoryStream();
			// The stream keeps the first 8 bytes and writes 8 as the Int32 at offset 8. It then
			// appends everything after byte 12 eight times.
			input.Write(one, 0, 8);
			input.Write(BitConverter.GetBytes(8), 0, 4);
			for (int i = 0; i < 8; i++)
				input.Write(one, 12, one.Length - 12);
			byte[] bytes = input.ToArray();

			var reads = new Recorder(bytes);
			var progress = new List<double>();
			// The progress bounds 0.2 and 0.6 map the load into that part of the caller's progress
			// range.
			var shape = (GfxGeoShape)Harness.Service.ShapeFactory.LoadGeoShape(reads, p => progress.Add(p), 0.2, 0.6);
			// Every read requests 2048 bytes.
			Assert.All(reads.Sizes, n => Assert.Equal(2048, n));
			Assert.Equal(0.6, progress.Last(), 6);
			Assert.All(progress, p => Assert.InRange(p, 0.2, 0.6));
			MeshInfo info = shape.GetMeshInfo();
			// One body, one face, 8 vertices and 12 triangles is one cube.
			Assert.Equal(new[] { 1, 1, 8, 12 }, new[] { info.NumBodies, info.NumFaces, info.NumVertices, info.NumTriangles });

			var writes = new Recorder();
			shape.Save(writes);
			// Save writes a first 2048-byte block and then the rest in a single write, and the
			// bytes match the input exactly.
			Assert.Equal(new[] { 2048, bytes.Length - 2048 }, writes.Sizes);
			Assert.Equal(bytes, writes.ToArray());
			shape.Dispose();

			// A cut stream and a foreign one fail to load.
			Assert.ThrowsAny<Exception>(() => Harness.Service.ShapeFactory.LoadGeoShape(new MemoryStream(bytes, 0, 100), null, 0, 1));
			Assert.ThrowsAny<Exception>(() => Harness.Service.ShapeFactory.LoadGeoShape(new MemoryStream(new byte[64]), null, 0, 1));
		}

		[Fact]
		public void SyncGfxIdsNumbersOnSaveAndMapsBackOnLoad()
		{
			GfxGeoShape box = Box();
			var defs = new[]
			{
				new BodyDefinition(new IntPtr(100), new Dictionary<IntPtr, int> { { new IntPtr(100), 1 }, { new IntPtr(101), 2 } }),
				new BodyDefinition(new IntPtr(200), new Dictionary<IntPtr, int> { { new IntPtr(200), 7 }, { new IntPtr(201), 8 } }),
			};
			int changes = box.GetChangeCount();
			// With true, the ids found in the definitions are numbered in order from 0: 1 becomes
			// 0, 2 becomes 1, 7 becomes 2 and 8 becomes 3. The box's body 1 and face 2 become 0
			// and 1.
			box.SyncGfxIDs(defs, true, out Dictionary<int, int> map);
			Assert.Equal(new Dictionary<int, int> { { 1, 0 }, { 2, 1 }, { 7, 2 }, { 8, 3 } }, map);
			Assert.True(box.GetChangeCount() > changes);
			Assert.Equal(new[] { 0 }, box.GetMeshBodies(0));
			Assert.Equal(new[] { 1 }, box.GetMeshFaces(0, 0));

			var saved = new MemoryStream();
			box.Save(saved);
			// The stream is rewound so that loading starts at the saved header.
			saved.Position = 0;
			var loaded = (GfxGeoShape)Harness.Service.ShapeFactory.LoadGeoShape(saved, null, 0, 1);
			// With false, the map runs the other way, and the loaded shape gets its body 1 and
			// face 2 back.
			loaded.SyncGfxIDs(defs, false, out map);
			Assert.Equal(new Dictionary<int, int> { { 0, 1 }, { 1, 2 }, { 2, 7 }, { 3, 8 } }, map);
			Assert.Equal(new[] { 1 }, loaded.GetMeshBodies(0));
			Assert.Equal(new[] { 2 }, loaded.GetMeshFaces(0, 1));
			box.Dispose();
			loaded.Dispose();
		}

		[Fact]
		public void GeoShapeEditsNormalsTexCoordsFlagsAndEffects()
		{
			GfxGeoShape box = Box();
			int changes = box.GetChangeCount();
			// The normal of the first vertex of body 1, face 2.
			Func<Vector3> normal0 = () => ((List<Vector3>)box.GetMeshData(0, 1, 2, MeshDataTypes.Normals))[0];
			// At a 10 degree angle the cube's faces stay hard, so the corner keeps its face normal
			// of -z. At 180 degrees the three faces are averaged to (-1, -1, -1) / sqrt 3, about
			// -0.577 per axis.
			box.GenerateNormals(-1, 10);
			Assert.Equal(-1, normal0().z, 6);
			box.GenerateNormals(-1, 180);
			Assert.Equal(-1 / Math.Sqrt(3), normal0().x, 5);
			box.ReverseNormals(-1);
			Assert.Equal(1 / Math.Sqrt(3), normal0().x, 5);

			// A textured material sets coordinates by the texture size (m): 0.2 m per repeat.
			Assert.False(box.HasTexCoords(-1));
			// With 0.2 m per repeat, a vertex 0.1 m along gets coordinate 0.1 / 0.2 = 0.5.
			box.SetEffect(-1, GfxMaterialFilter.Texture, new Material(Color.Blue) { TextureSize = new SizeF(0.2f, 0.2f) });
			Assert.True(box.HasTexCoords(2));
			Assert.Equal(0.5, ((List<Vector2>)box.GetMeshData(0, 1, 2, MeshDataTypes.TexCoords))[7].u, 5);

			box.ApplyTransform(-1, Move(0, 0, 1));
			// A 1 m lift in z moves the bottom from 0 to 1.
			Assert.Equal(1, box.GetBoundingBox(-1).min.z, 6);

			Assert.False(box.GetMeshFlag(-1, MeshFlags.UseMaterial));
			box.SetMeshFlag(2, MeshFlags.UseMaterial, true);
			Assert.True(box.GetMeshFlag(-1, MeshFlags.UseMaterial));
			// An index the shape does not have gives null rather than false.
			Assert.Null(box.GetMeshFlag(99, MeshFlags.UseMaterial));

			Material blue = box.GetEffect(-1, 0);
			// Replace only succeeds when the old material matches the current one. Red is not on
			// the shape, blue is.
			Assert.False(box.ReplaceEffect(-1, new Material(Color.Red), 0, new Material(Color.Green)));
			Assert.True(box.ReplaceEffect(-1, blue, 0, new Material(Color.Green)));
			Assert.Equal(Color.Green.ToArgb(), box.GetEffect(2, 0).Diffuse.ToArgb());
			Assert.True(box.GetChangeCount() > changes);
			box.Dispose();
		}

		[Fact]
		public void GeoShapeMeshQueriesLodsReduceAndHull()
		{
			GfxGeoShape box = Box();
			Assert.Equal(new[] { 1 }, box.GetMeshBodies(0));
			Assert.Equal(new[] { 2 }, box.GetMeshFaces(0, 1));
			// Asking for the faces of an absent body gives an empty list.
			Assert.Empty(box.GetMeshFaces(0, 9));
			Func<MeshDataTypes, object> data = t => box.GetMeshData(0, 1, 2, t);
			Assert.Equal(0.1, ((List<Vector3>)data(MeshDataTypes.Vertices))[7].z, 6);
			Assert.Equal(0.05, ((List<Vector3>)data(MeshDataTypes.CenterPoints)).Single().y, 6);
			// 36 indices are 12 triangles of 3 each.
			Assert.Equal(36, ((List<int>)data(MeshDataTypes.TriIndices)).Count);
			Assert.Empty((List<int>)data(MeshDataTypes.WireIndices));
			Assert.Equal(Color.FromArgb(179, 179, 179).ToArgb(), ((Material)data(MeshDataTypes.Effects)).Diffuse.ToArgb());
			Assert.Equal(MeshFlags.None, data(MeshDataTypes.Flags));
			// An unknown MeshDataTypes value throws, while an unknown face returns null.
			Assert.Throws<ArgumentException>(() => data((MeshDataTypes)0x1000));
			Assert.Null(box.GetMeshData(0, 1, 9, MeshDataTypes.Vertices));
			// Center snapping gives the box's centre, 0.05, whatever the query point is.
			Vector3? snap = box.GetSnapPoint(-1, new Vector3(1, 1, 1), SnapMode.Center);
			Assert.Equal(0.05, snap.Value.x, 6);

			var progress = new List<double>();
			Assert.False(box.HasLod(1));
			// Building the convex hull adds LOD 1, and its progress ends at 1.
			box.EnsureConvexHull(0, new Progress(progress));
			Assert.True(box.HasLod(1));
			Assert.Equal(1, progress.Last());
			box.RemoveLod(1);
			Assert.False(box.HasLod(1));

			// An empty list of faces to keep removes every face of body 1. An empty list of bodies
			// then removes every body, after which GetMeshInfo throws.
			box.ReduceBody(1, new int[0]);
			Assert.Empty(box.GetMeshFaces(0, 1));
			box.Reduce(new int[0]);
			Assert.Empty(box.GetMeshBodies(0));
			Assert.Throws<NotSupportedException>(() => box.GetMeshInfo());
			box.Dispose();
		}

		/// <summary>
		/// Collects IProgressCallback reports into a list the test can inspect.
		/// </summary>
		class Progress : IProgressCallback
		{
			readonly List<double> _values;
			public Progress(List<double> values) { _values = values; }
			public void SetProgress(double progress) => _values.Add(progress);
		}

		[Fact]
		public void CollisionQueriesTakeAndGiveMetres()
		{
			IApiGfxCollisionDetector cd = Harness.Service.CollisionDetector;
			GfxGeoShape a = Box(), b = Box();
			Matrix4 id = Matrix4.Identity, away = Move(0.3, 0, 0);

			// The cubes span x 0 to 0.1 and 0.3 to 0.4, a gap of 0.2. A 0.25 near-miss limit
			// catches that gap, with the second point on b's face at x 0.3, while a 0.1 limit does
			// not.
			CollisionResult r = cd.Intersect(a, id, b, away, false, 0.25);
			Assert.Equal(CollisionType.NearMiss, r.Type);
			Assert.Equal(0.2, r.Distance, 6);
			Assert.Equal(0.3, r.Point2.x, 6);
			Assert.Equal(CollisionType.None, cd.Intersect(a, id, b, away, false, 0.1).Type);
			// A shift of only 0.05 makes the cubes overlap.
			Assert.Equal(CollisionType.Collision, cd.Intersect2(a, id, b, Move(0.05, 0, 0), true, 0));

			// With a 0.3 limit the 0.2 gap is returned, with p0 on a's face at x 0.1. A 0.1 limit
			// gives -1.
			Assert.Equal(0.2, cd.Distance(a, -1, id, out Vector3 p0, b, -1, away, out Vector3 p1, 0.3), 6);
			Assert.Equal(0.1, p0.x, 6);
			Assert.Equal(-1, cd.Distance(a, -1, id, out p0, b, -1, away, out p1, 0.1));

			// The point is 0.4 above the top face at z 0.1, and the normal there is +z. A 0.3
			// limit is shorter than that, so it gives -1.
			Assert.Equal(0.4, cd.PointDistance(new Vector3(0.05, 0.05, 0.5), a, -1, id, out Vector3 hit, out Vector3 n, 0.5), 6);
			Assert.Equal(0.1, hit.z, 6);
			Assert.Equal(1, n.z, 6);
			Assert.Equal(-1, cd.PointDistance(new Vector3(0.05, 0.05, 0.5), a, -1, id, out hit, out n, 0.3));

			// 5 cm beside the box: only a positive radius counts.
			var beside = new Ray(new Vector3(0.15, 0.05, 1), new Vector3(0, 0, -1));
			Assert.True(cd.IntersectRay(a, id, beside, 0.06, out hit, out int body, out int face));
			// A hit reports body 1 and face 2, and a miss leaves body at -1.
			Assert.False(cd.IntersectRay(a, id, beside, -0.06, out hit, out body, out face));
			Assert.Equal(-1, body);
			Assert.True(cd.IntersectRay(a, id, new Ray(new Vector3(0.05, 0.05, 1), new Vector3(0, 0, -1)), 0, out hit, out body, out face));
			Assert.Equal(new[] { 0.1, 1, 2 }, new[] { Math.Round(hit.z, 6), body, face });

			var unit = new BoundingBox(Vector3.ZeroVector, new Vector3(1, 1, 1));
			Assert.Equal(IntersectionType.Inside, cd.IntersectVolume(a, id, unit, id));
			// The volume is moved 0.05 in x to span 0.05 to 1.05, so the cube from 0 to 0.1 is
			// only partly inside.
			Assert.Equal(IntersectionType.Partial, cd.IntersectVolume(a, id, unit, Move(0.05, 0, 0)));
			Assert.Equal(IntersectionType.None, cd.IntersectVolume(a, id, unit, Move(5, 0, 0)));
			a.Dispose();
			b.Dispose();
		}

		[Fact]
		public void TexturesMapOneObjectPerPointerAndAreReleasedOnDispose()
		{
			// The lists are shared: set aside what others hold.
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
			// _created and _textures are static lists that every GfxTextureService shares. They
			// are copied and cleared so the checks see only this test's entries.
			var created = (List<IntPtr>)typeof(GfxTextureService).GetField("_created", flags).GetValue(null);
			var cached = (Dictionary<IntPtr, GfxTexture>)typeof(GfxTextureService).GetField("_textures", flags).GetValue(null);
			var keptCreated = created.ToList();
			var keptCached = cached.ToList();
			created.Clear();
			cached.Clear();
			var service = new GfxTextureService();
			try
			{
				IntPtr tex;
				using (var bmp = new Bitmap(4, 2))
				{
					bmp.SetPixel(3, 1, Color.FromArgb(200, 10, 20, 30));
					tex = GfxTextureService.CreateGfxTexture(bmp, "a.png", TextureType.Regular, false);
				}
				// The pixel set on the bitmap, alpha included, is read back unchanged from the
				// native texture.
				Assert.Equal((uint)Color.FromArgb(200, 10, 20, 30).ToArgb(), Test_TexturePixel(tex, 3, 1));
				// One wrapper per native pointer: the same object comes back each time, and the
				// zero pointer gives null.
				GfxTexture obj = GfxTextureService.EnsureTexture(tex);
				Assert.Same(obj, GfxTextureService.EnsureTexture(tex));
				Assert.Null(GfxTextureService.EnsureTexture(IntPtr.Zero));
				GfxTexture point = service.GetBuiltinTexture(GfxBuiltinTexture.Point);
				// Built-in textures are cached per kind, and Point and Sprite have different
				// native textures.
				Assert.Same(point, service.GetBuiltinTexture(GfxBuiltinTexture.Point));
				Assert.NotEqual(point.NativeTexture, service.GetBuiltinTexture(GfxBuiltinTexture.Sprite).NativeTexture);
				Assert.Equal(255u, Test_TexturePixel(point.NativeTexture, 16, 16) >> 24);

				// An extra reference is taken on each texture before Dispose. A count of 1
				// afterwards shows Dispose released the service's own reference once and kept the
				// native texture alive.
				GfxInterop.RefCounted_AddRef(tex);
				GfxInterop.RefCounted_AddRef(point.NativeTexture);
				service.Dispose();
				Assert.Equal(1, Test_RefCount(tex));
				Assert.Equal(1, Test_RefCount(point.NativeTexture));
				// Dispose emptied the cache, so the same pointer now gets a new wrapper.
				Assert.NotSame(obj, GfxTextureService.EnsureTexture(tex));
				service.Dispose();
				GfxInterop.RefCounted_Release(tex);
				GfxInterop.RefCounted_Release(point.NativeTexture);
			}
			finally
			{
				created.AddRange(keptCreated);
				foreach (var kv in keptCached)
					cached[kv.Key] = kv.Value;
			}
		}
	}
}
