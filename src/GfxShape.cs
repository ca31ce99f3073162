/*
 * Managed wrappers for native reference-counted shapes, with read and write locking around native
 * calls. GfxShape holds one reference to its native handle, released by Dispose, or by the
 * finalizer unless GfxService.DisableFinalizerCleanup is set. Most calls take a GfxShapeLock,
 * which acquires the native lock in read or write mode and releases the same handle and mode when
 * disposed. GfxGeoShape adds mesh queries and edits: reading bodies, faces and per-face data,
 * normals, texture coordinates, level-of-detail removal, reduction, saving to a stream, and
 * syncing graphics ids with body definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    class GfxShape : IGfxShape
    {
        IntPtr _nativeShape;

        /// <summary>
        /// Takes its own reference to the handle passed in, leaving any reference the caller holds
        /// untouched.
        /// </summary>
        public GfxShape(IntPtr nativeShape)
        {
            _nativeShape = nativeShape;
            GfxInterop.RefCounted_AddRef(nativeShape);
        }

        /// <summary>
        /// The finalizer zeroes the handle whether or not it releases it, so the native release is
        /// skipped entirely when DisableFinalizerCleanup is set.
        /// </summary>
        ~GfxShape()
        {
            if (_nativeShape != IntPtr.Zero)
            {
                if (!GfxService.DisableFinalizerCleanup)
                    GfxInterop.RefCounted_Release(_nativeShape);

                _nativeShape = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Zeroing the handle makes a second Dispose do nothing, and SuppressFinalize keeps the
        /// finalizer from releasing the handle again.
        /// </summary>
        public void Dispose()
        {
            if (_nativeShape != IntPtr.Zero)
            {                
                GfxInterop.RefCounted_Release(_nativeShape);
                _nativeShape = IntPtr.Zero;
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The source is read-locked while the native copy is made, and the new wrapper adds its
        /// own reference to the clone.
        /// </summary>
        public virtual IGfxShape Clone()
        {
            using (Lock(false))
                return new GfxShape(GfxInterop.Shape_Clone(_nativeShape));
        }

        public IDisposable Lock(bool write)
        {
            return new GfxShapeLock(this, write);
        }

        public IntPtr NativeShape
        {
            get { return _nativeShape; }
        }

        public BoundingBox GetBoundingBox(int childId)
        {
            using (Lock(false))
            {
                GfxBoundingBox box;
                GfxInterop.Shape_GetBoundingBox(_nativeShape, childId, out box);
                return box.ToApi();
            }
        }

        public void DeleteBuffers()
        {
            // Uses a write try-lock, so when the shape is locked elsewhere the buffers are left in
            // place instead of waiting.
            if (GfxInterop.Shape_TryGetLock(_nativeShape, true))
            {
                GfxInterop.Shape_DeleteBuffers(_nativeShape);
                GfxInterop.Shape_ReleaseLock(_nativeShape, true);
            }
        }

        public Material GetEffect(int childId, GfxMaterialFilter filter)
        {
            using (Lock(false))
            {
                GfxEffectData data;
                // Returns null when the native side finds no effect for the child and filter.
                return GfxInterop.Shape_GetEffect(_nativeShape, childId, filter, out data) ? data.ToMaterial() : null;
            }
        }

        public virtual void SetEffect(int childId, GfxMaterialFilter filter, Material mat)
        {
            IntPtr oldShape = IntPtr.Zero;
            using (Lock(true))
            {
                // The native side may return a new shape instead of editing in place; this wrapper
                // then swaps its reference to it and releases the old one after unlocking it.
                IntPtr newShape = GfxInterop.Shape_SetEffect(_nativeShape, childId, filter, new GfxEffectData(mat));
                if (newShape != IntPtr.Zero)
                {
                    oldShape = _nativeShape;
                    _nativeShape = newShape;
                    GfxInterop.RefCounted_AddRef(_nativeShape);
                }
            }
            if (oldShape != IntPtr.Zero)
                GfxInterop.RefCounted_Release(oldShape);
        }
    }

    class GfxGeoShape : GfxShape, IGfxGeoShape
    {
        public GfxGeoShape(IntPtr nativeShape) : base(nativeShape) { }

        /// <summary>
        /// Overridden so that a clone keeps the GfxGeoShape type.
        /// </summary>
        public override IGfxShape Clone()
        {
            using (Lock(false))
                return new GfxGeoShape(GfxInterop.Shape_Clone(NativeShape));
        }

        public void Save(System.IO.Stream stream)
        {
            using (Lock(false))
            {
                StreamWrapper wrapper = new StreamWrapper(stream, false);
                int hr = GfxInterop.GeoShape_SaveToStream(NativeShape, wrapper);

                // The wrapper is flushed before the result is checked, so written data reaches the
                // stream even when saving fails; a negative HRESULT then throws.
                wrapper.Flush();

                if (hr < 0)
                    Marshal.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// In save mode, each current entity id is mapped to a new sequential id starting at 0,
        /// which is also stored as the entity's persistent id. Otherwise, each stored persistent id
        /// is mapped to the entity's current id. Example in save mode: a face with entity id 17
        /// followed by an entity with id 42 gives the map {17→0, 42→1}.
        /// </summary>
        public void SyncGfxIDs(IEnumerable<BodyDefinition> bodyDefs, bool save, out Dictionary<int, int> map)
        {
            map = new Dictionary<int, int>();
            int id = 0;

            foreach (var bodyDef in bodyDefs)
            {
                IntPtr face = bodyDef.AcisEntity;

                int bodyId;
                if (save)
                    bodyId = bodyDef.GetEntityGfxId(face);
                else
                    bodyId = bodyDef.GetPersistentGfxId(face);

                // When loading, id is overwritten here, so the increment below only matters in
                // save mode.
                if (save)
                    bodyDef.SetPersistentGfxId(face, id);
                else
                    id = bodyDef.GetEntityGfxId(face);

                // A repeated key overwrites the earlier entry rather than throwing.
                map[bodyId] = id;
                ++id;

                foreach (IntPtr item in bodyDef.EnumGfxEntitites())
                {
                    // The body's own face was handled above, so it is skipped when it also appears
                    // among the entities.
                    if (item != face)
                    {
                        int itemId;

                        if (save)
                            itemId = bodyDef.GetEntityGfxId(item);
                        else
                            itemId = bodyDef.GetPersistentGfxId(item);

                        if (save)
                            bodyDef.SetPersistentGfxId(item, id);
                        else
                            id = bodyDef.GetEntityGfxId(item);

                        map[itemId] = id;
                        ++id;
                    }
                }
            }

            GfxSyncData syncData = new GfxSyncData();
            syncData.numItems = map.Count;
            syncData.keys = Marshal.AllocHGlobal(syncData.numItems * sizeof(int));
            syncData.values = Marshal.AllocHGlobal(syncData.numItems * sizeof(int));

            // Dictionary Keys and Values enumerate in the same order, so element i of the two
            // arrays forms one pair.
            Marshal.Copy(map.Keys.ToArray(), 0, syncData.keys, syncData.numItems);
            Marshal.Copy(map.Values.ToArray(), 0, syncData.values, syncData.numItems);

            GfxInterop.GeoShape_SyncGfxIds(NativeShape, save, syncData);

            Marshal.FreeHGlobal(syncData.keys);
            Marshal.FreeHGlobal(syncData.values);
        }

        public int GetChangeCount()
        {
            return GfxInterop.GeoShape_GetChangeCount(NativeShape);
        }

		public void ReverseNormals(int childId)
		{
			using (Lock(true))
				GfxInterop.GeoShape_ReverseNormals(NativeShape, childId);
		}

		public MeshInfo GetMeshInfo()
        {
            MeshInfo info;
            if (!GfxInterop.Shape_GetMeshInfo(NativeShape, out info))
                throw new NotSupportedException();

            return info;
        }

        public void ApplyTransform(int childId, Matrix4 mat)
        {
            using (Lock(true))
                GfxInterop.GeoShape_ApplyTransform(NativeShape, childId, new GfxMatrix4(mat, true));
        }

        public bool HasTexCoords(int childId)
        {
            using (Lock(false))
                return GfxInterop.GeoShape_HasTexCoords(NativeShape, childId);
        }

        public void TransformTexCoords(int childId, GfxTexCoordOp op, float uval, float vval)
        {
            using (Lock(true))
                GfxInterop.GeoShape_TransformTexCoords(NativeShape, childId, op, uval, vval);
        }

        public bool? GetMeshFlag(int childId, MeshFlags flag)
        {
            using (Lock(false))
            {
                bool value;
                // Null means the native side reports no value for that flag on the child.
                return GfxInterop.GeoShape_GetMeshFlag(NativeShape, childId, flag, out value) ? (bool?)value : (bool?)null;
            }
        }

        public void SetMeshFlag(int childId, MeshFlags flag, bool set)
        {
            using (Lock(true))
                GfxInterop.GeoShape_SetMeshFlag(NativeShape, childId, flag, set);
        }

        public override void SetEffect(int childId, GfxMaterialFilter filter, Material mat)
        {
            using (Lock(true))
            {
                GfxInterop.Shape_SetEffect(NativeShape, childId, filter & ~GfxMaterialFilter.Texture, new GfxEffectData(mat));

                // The texture bit was removed from the filter above. When texture was requested
                // and the material has a texture size, texture coordinates are set from that size
                // times 1000, so width 0.5 and height 2 give 500 and 2000.
                if ((mat.TextureSize != System.Drawing.Size.Empty) && ((filter & GfxMaterialFilter.Texture) != 0))
                {
                    float uval = mat.TextureSize.Width * 1000.0f;
                    float vval = mat.TextureSize.Height * 1000.0f;
                    GfxInterop.GeoShape_TransformTexCoords(NativeShape, childId, GfxTexCoordOp.Set, uval, vval);
                }
            }
        }

        public bool ReplaceEffect(int childId, Material oldMat, GfxMaterialFilter compFilter, Material newMat)
        {
            using (Lock(true))
                return GfxInterop.GeoShape_ReplaceEffect(NativeShape, childId, new GfxEffectData(oldMat), compFilter, new GfxEffectData(newMat));
        }

        public void GenerateNormals(int childId, float maxAngle)
        {
			using (Lock(true))
				GfxInterop.GeoShape_GenerateNormals(NativeShape, childId, maxAngle);
		}

        public Vector3? GetSnapPoint(int childId, Vector3 point, SnapMode mode)
        {
            GfxVector3 result;
            using (Lock(false))
            {
                // Null when no snap point is found for the given mode.
                return GfxInterop.GeoShape_GetSnapPoint(NativeShape, childId, GfxVector3.FromPoint(point), mode, out result)
                    ? (Vector3?)result.ToPoint() : null;
            }
        }

        public bool HasLod(int lod)
        {
            using (Lock(false))
                return GfxInterop.GeoShape_HasLod(NativeShape, lod);
        }

        /// <summary>
        /// Ids are read by index from 0 until the native call returns -1. Because this is an
        /// iterator, the read lock is taken at the first MoveNext and held until the sequence ends
        /// or the enumerator is disposed, so callers should finish or dispose the enumeration.
        /// </summary>
        public IEnumerable<int> GetMeshBodies(int lod)
        {
            using (Lock(false))
            {
                for (int i = 0; true; ++i)
                {
                    int body = GfxInterop.GeoShape_GetBody(NativeShape, lod, i);
                    if (body == -1)
                        yield break;

                    yield return body;
                }
            }
        }

        /// <summary>
        /// Uses the same locking and the same -1-terminated index walk as GetMeshBodies, over the
        /// faces of one body.
        /// </summary>
        public IEnumerable<int> GetMeshFaces(int lod, int bodyId)
        {
            using (Lock(false))
            {
                for (int i = 0; true; ++i)
                {
                    int face = GfxInterop.GeoShape_GetFace(NativeShape, lod, bodyId, i);
                    if (face == -1)
                        yield break;

                    yield return face;
                }
            }
        }

        /// <summary>
        /// Native face data is fetched under a read lock, which is released before conversion, and
        /// null is returned when the data is unavailable. The data is disposed in finally on every
        /// path, including the ArgumentException thrown for an unknown type.
        /// </summary>
        public object GetMeshData(int lod, int bodyId, int faceId, MeshDataTypes type)
        {
            GfxFaceData data;

            using (Lock(false))
            {
                if (!GfxInterop.GeoShape_GetFaceData(NativeShape, lod, bodyId, faceId, type, out data))
                    return null;
            }

            try
            {
                switch (type)
                {
                    case MeshDataTypes.Vertices: return ConvertNativeMeshData<GfxVector3, Vector3>(data.numVertices, data.pVertices, a => a.ToPoint());
                    case MeshDataTypes.Normals: return ConvertNativeMeshData<GfxVector3, Vector3>(data.numVertices, data.pNormals, a => a.ToDirection());
                    case MeshDataTypes.TexCoords: return ConvertNativeMeshData<GfxVector2, Vector2>(data.numVertices, data.pTexCoords, a => a.ToApi());

                    case MeshDataTypes.CenterPoints: return ConvertNativeMeshData<GfxVector3, Vector3>(data.numCenterPoints, data.pCenterPoints, a => a.ToPoint());
                    case MeshDataTypes.MidPoints: return ConvertNativeMeshData<GfxVector3, Vector3>(data.numMidPoints, data.pMidPoints, a => a.ToPoint());
                    case MeshDataTypes.EndPoints: return ConvertNativeMeshData<GfxVector3, Vector3>(data.numEndPoints, data.pEndPoints, a => a.ToPoint());

                    case MeshDataTypes.TriIndices: return ConvertNativeMeshData<int, int>(data.numTriIndices, data.pTriIndices, a => a);
                    case MeshDataTypes.WireIndices: return ConvertNativeMeshData<int, int>(data.numWireIndices, data.pWireIndices, a => a);

                    case MeshDataTypes.Effects: return data.effect.ToMaterial();
                    case MeshDataTypes.Flags: return data.flags;

					// Four weights and four indices are read per vertex, so 10 vertices give 40
					// entries.
					case MeshDataTypes.VertexWeights: return ConvertNativeMeshData<float, float>(data.numVertices * 4, data.pVertexWeights, a => a);
					case MeshDataTypes.VertexWeightIndices: return ConvertNativeMeshData<int, int>(data.numVertices * 4, data.pVertexWeightIndices, a => a);
					default: throw new ArgumentException("type");
                }
            }
            finally
            {
                data.Dispose();
            }
        }

        /// <summary>
        /// Copies numElems structures of type T from consecutive memory at pData and converts each
        /// one. Element i is read at offset size*i, so for int (4 bytes) element 2 is read at byte
        /// 8. A zero pointer gives an empty list.
        /// </summary>
        List<U> ConvertNativeMeshData<T, U>(int numElems, IntPtr pData, Func<T, U> converter)
        {
            List<U> result = new List<U>();

            if (pData != IntPtr.Zero)
            {
                int size = Marshal.SizeOf(typeof(T));

                for (int i = 0; i < numElems; i++)
                {
                    T item = (T)Marshal.PtrToStructure(pData + size * i, typeof(T));
                    result.Add(converter(item));
                }
            }

            return result;
        }

        /// <summary>
        /// The array lengths are passed alongside the arrays as their element counts.
        /// </summary>
        public void ReduceBody(int bodyId, int[] facesToKeep)
        {
            using (Lock(true))
                GfxInterop.GeoShape_ReduceBody(NativeShape, bodyId, facesToKeep, facesToKeep.Length);
        }

        public void Reduce(int[] bodiesToKeep)
        {
            using (Lock(true))
                GfxInterop.GeoShape_Reduce(NativeShape, bodiesToKeep, bodiesToKeep.Length);
        }

        public void EnsureConvexHull(int quality, IProgressCallback progress)
        {
            // Wraps the progress callback for the native call; the shape is only read-locked here.
            using (Lock(false))
                GfxInterop.GeoShape_EnsureConvexHull(NativeShape, quality, new ProgressWrapper(progress));
        }

        public void RemoveLod(int lod)
        {
            using (Lock(true))
                GfxInterop.GeoShape_RemoveLod(NativeShape, lod);
        }
    }

    class GfxShapeLock : IDisposable
    {
        IntPtr _nativeShape;
        bool _write;

        public GfxShapeLock(IGfxShape shape, bool write)
        {
            // Unlocks the native shape it locked, even if the shape swaps it meanwhile.
            _nativeShape = shape.NativeShape;
            _write = write;
            GfxInterop.Shape_GetLock(_nativeShape, write);
        }

        public void Dispose()
        {
            // Releases the lock in the same mode that the constructor acquired it in.
            GfxInterop.Shape_ReleaseLock(_nativeShape, _write);
        }
    }
}
