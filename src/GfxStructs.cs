/*
 * Converts between the API's geometry, colour, material, light and pick types and flat structs
 * laid out for calls into the native graphics engine. Positions and lengths are multiplied by 1000
 * into millimetres on the way in and by 0.001 on the way out, while directions, normals, rotation
 * rows and plane normals pass unscaled. GfxSimpleShapeData and GfxPointCloudData copy managed
 * arrays into unmanaged memory from their constructors and must have Dispose called once after the
 * native call. GfxFaceData instead returns engine-owned buffers through GfxInterop. Textures cross
 * as native pointers taken from the texture service and come back through
 * GfxTextureService.EnsureTexture.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using RobotStudio.API.Internal;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using Stations = ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Graphics
{
	#region PrimitiveStructs

	internal struct GfxVector2
	{
		public float	u, v;

		public GfxVector2(float _u, float _v)
		{
			u = _u;
			v = _v;
		}

		public Vector2 ToApi()
		{
			return new Vector2(u, v);
		}
	}

	internal struct GfxVector3
	{
		public float x, y, z;

		public GfxVector3(float _x, float _y, float _z)
		{
			x = _x;
			y = _y;
			z = _z;
		}

		/// <summary>
		/// Narrows each double to float, keeping about seven significant digits, so 1234.56789012
		/// is stored as roughly 1234.568.
		/// </summary>
		public GfxVector3(double _x, double _y, double _z)
		{
			x = (float)_x;
			y = (float)_y;
			z = (float)_z;
		}

		/// <summary>
		/// Millimetres back to API units, e.g. x = 1500 gives 1.5.
		/// </summary>
		public Vector3 ToPoint()
		{
			return new Vector3(x * 0.001, y * 0.001, z * 0.001);
		}

		/// <summary>
		/// API units to millimetres, e.g. 0.25 becomes 250; the doubles are narrowed only after
		/// scaling.
		/// </summary>
		public static GfxVector3 FromPoint(Vector3 p)
		{
			return new GfxVector3(p.x * 1000.0, p.y * 1000.0, p.z * 1000.0);
		}

		/// <summary>
		/// Directions carry no length unit, so they pass unscaled; ToPoint here would shrink a unit
		/// direction to length 0.001.
		/// </summary>
		public Vector3 ToDirection()
		{
			return new Vector3(x, y, z);
		}

		public static GfxVector3 FromDirection(Vector3 v)
		{
			return new GfxVector3(v.x, v.y, v.z);
		}
	}

	internal struct GfxVector4
	{
		public float x, y, z, w;

		/// <summary>
		/// The scale flag marks xyz as a position; w is never scaled, so (0.1, 0.2, 0.3, 1) with
		/// scale gives (100, 200, 300, 1).
		/// </summary>
		public GfxVector4(Vector4 v, bool scale)
		{
			if (scale)
			{
				x = (float)v.x * 1000.0f;
				y = (float)v.y * 1000.0f;
				z = (float)v.z * 1000.0f;
			}
			else
			{
				x = (float)v.x;
				y = (float)v.y;
				z = (float)v.z;
			}
			
			w = (float)v.w;
		}

		/// <summary>
		/// The plane normal stays unscaled and only the distance d is a length, so d = 0.5 becomes
		/// w = 500.
		/// </summary>
		public GfxVector4(Plane plane)
		{
			x = (float)plane.x;
			y = (float)plane.y;
			z = (float)plane.z;
			w = (float)(plane.d * 1000.0);
		}

		public Vector4 ToApi(bool scale)
		{
			if (scale)
			{
				return new Vector4(x * 0.001, y * 0.001, z * 0.001, w);
			}
			else
			{
				return new Vector4(x, y, z, w);
			}
		}
	}

	internal struct GfxMatrix4
	{
		public GfxVector4 x, y, z, t;

		/// <summary>
		/// Only the translation row t follows the scale flag; the rotation rows x, y and z are
		/// always copied unscaled.
		/// </summary>
		public GfxMatrix4(Matrix4 m, bool scale)
		{
			x = new GfxVector4(m.x, false);
			y = new GfxVector4(m.y, false);
			z = new GfxVector4(m.z, false);
			t = new GfxVector4(m.t, scale);
		}

		public Matrix4 ToApi(bool scale)
		{
			return new Matrix4(x.ToApi(false), y.ToApi(false), z.ToApi(false), t.ToApi(scale));
		}
	}

	internal struct GfxColor
	{
		public float r, g, b, a;

		public GfxColor(System.Drawing.Color c)
		{
			// Each byte channel maps to 0..1, e.g. 128 gives about 0.502.
			r = c.R / 255.0f;
			g = c.G / 255.0f;
			b = c.B / 255.0f;
			a = c.A / 255.0f;
		}

		public GfxColor(float _r, float _g, float _b, float _a)
		{
			r = _r;
			g = _g;
			b = _b;
			a = _a;
		}

		/// <summary>
		/// Components outside 0..1 are clamped, e.g. a = -0.2 gives alpha 0.
		/// </summary>
		public System.Drawing.Color ToApi()
		{
			// Clamps to 0..1, then adds 0.5 so truncation rounds to nearest: v = 0.5 gives 127.5 +
			// 0.5, which truncates to 128.
			Func<float, int> c = v => (int)(Math.Max(0.0f, Math.Min(1.0f, v)) * 255.0f + 0.5f);
			// FromArgb takes alpha first, then red, green and blue.
			return System.Drawing.Color.FromArgb(c(a), c(r), c(g), c(b));
		}
	}

	/// <summary>
	/// Axis-aligned box in millimetres; min greater than max means empty.
	/// </summary>
	internal struct GfxBoundingBox
	{
		public GfxVector3 min, max;

		public GfxBoundingBox(BoundingBox box)
		{
			min = GfxVector3.FromPoint(box.min);
			max = GfxVector3.FromPoint(box.max);
		}

		public BoundingBox ToApi()
		{
			return new BoundingBox(min.ToPoint(), max.ToPoint());
		}
	}

	internal struct GfxRay
	{
		public GfxVector3 origin, direction;

		/// <summary>
		/// The origin is a position and is scaled to millimetres; the direction is copied as is.
		/// </summary>
		public GfxRay(Ray r)
		{
			origin = GfxVector3.FromPoint(r.origin);
			direction = GfxVector3.FromDirection(r.direction);
		}

		public Ray ToApi()
		{
			return new Ray(origin.ToPoint(), direction.ToDirection());
		}
	}

	internal struct GfxMaterial
	{
		public GfxColor ambient, diffuse, specular, emission;
		public int shininess;

		public GfxMaterial(Stations.Material m)
		{
			ambient = new GfxColor(m.Ambient);
			diffuse = new GfxColor(m.Diffuse);
			specular = new GfxColor(m.Specular);
			emission = new GfxColor(m.Emissive);
			shininess = m.Shininess;
		}
	}

	internal struct GfxPickRay
	{
		public GfxRay ray;
		public Stations.GraphicProjection projection;
		public float radius, sinAngle, pixelConst2;
		public bool useRadiusForSurf, backFaceCull;

		public GfxPickRay(PickRay r)
		{
			ray = new GfxRay(r.Ray);
			projection = r.ProjType;
			// Radius is a length and goes to millimetres; sinAngle and pixelConst2 are copied
			// unscaled.
			radius = (float)r.Radius * 1000.0f;
			sinAngle = (float)r.SinAngle;
			pixelConst2 = (float)r.PixelConst2;
			useRadiusForSurf = r.UseRadiusForSurf;
			// Back-face culling is switched on for every pick ray built here, whatever the PickRay
			// holds.
			backFaceCull = true;
		}
	}

	internal struct GfxPickResult
	{
		public int gfxID, bodyID, faceID;
		public PickResultType type;
		public GfxVector3 point;
		public bool validPoint;
		public float distance;
		public bool topmost;
		public IntPtr pEffect;

		/// <summary>
		/// Point becomes null when validPoint is false, and a distance of 2500 gives 2.5. A
		/// material is read only when the effect pointer is non-zero.
		/// </summary>
		public PickResult ToApi()
		{
			return new PickResult
			{
				GfxID = gfxID,
				BodyID = bodyID,
				FaceID = faceID,
				Type = type,
				Point = validPoint ? point.ToPoint() : (Vector3?)null,
				Distance = distance * 0.001,
				Topmost = topmost,
				Material = pEffect != IntPtr.Zero ? GfxInterop.Effect_GetData(pEffect).ToMaterial() : null,
			};
		}
	}

	#endregion // PrimitiveStructs

	/// <summary>
	/// Result of a collision query, lengths in millimetres. Returned by value, so it stays blittable.
	/// </summary>
	internal struct GfxCollisionResult
	{
		public int type;
		public GfxVector3 point1, point2;
		public float distance;

		public CollisionResult ToApi()
		{
			// The int type is cast straight to CollisionType; both points and the distance are
			// scaled back from millimetres.
			return new CollisionResult { Type = (Stations.CollisionType)type, Point1 = point1.ToPoint(), Point2 = point2.ToPoint(), Distance = distance * 0.001 };
		}
	}

	internal enum GfxFrameType
	{
		CoordSys,
		Rectangle,
	}

	/// <summary>
	/// CoordSys: axes p0-p1, p2-p3, p4-p5 coloured c0..c5. Rectangle: corners p0..p3 (c0..c3),
	/// centre p4. Positions in millimetres.
	/// </summary>
	internal struct GfxFrameShapeData
	{
		public GfxFrameType type;
		public int gfxId;
		public float lineWidth;
		public GfxVector3 p0, p1, p2, p3, p4, p5;
		public GfxColor c0, c1, c2, c3, c4, c5;
		/// <summary>
		/// The label crosses as a pointer to a UTF-16 string.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		public string label;
		public float labelSize;
		public bool coordLabels;
	}

	/// <summary>
	/// Structures passed in and out of interop calls.
	/// </summary>
	internal struct GfxSimpleShapeData
	{
		public GfxPrimitiveType type;
		public Stations.MeshFlags flags;

		public GfxEffectData effect;

		// Internal properties
		public PickResultType pickType;
		public float lineWidth;

		public int numVertices;
		public IntPtr pVertices;
		public IntPtr pNormals;
		public IntPtr pTexCoords;
		public IntPtr pColors;

		public int numIndices;
		public IntPtr pIndices;

		/// <summary>
		/// Vertices and indices must be non-null. Normals and texcoords, when given, need at least
		/// as many entries as vertices, because Copy reads numVertices items from their arrays.
		/// </summary>
		public GfxSimpleShapeData(GfxPrimitiveType type, Stations.MeshFlags flags, Stations.Material mat, double lineWidth, System.Collections.Generic.IList<Vector3> vertices, System.Collections.Generic.IList<Vector3> normals, System.Collections.Generic.IList<Vector2> texcoords, System.Collections.Generic.IList<int> indices)
		{
			this.type = type;
			this.flags = flags;
			this.effect = new GfxEffectData(mat);

			this.pickType = PickResultType.Surface;
			this.lineWidth = (float)lineWidth;

			numVertices = vertices.Count;
			// Twelve bytes hold three floats per vertex, so 4 vertices take 48 bytes.
			pVertices = Marshal.AllocHGlobal(numVertices * 12);
			// Flattens to x, y, z in millimetres, e.g. (0.001, 0, 0) becomes (1, 0, 0).
			Marshal.Copy(vertices.SelectMany(v => new[] { (float)(v.x * 1000), (float)(v.y * 1000), (float)(v.z * 1000) }).ToArray(), 0, pVertices, numVertices * 3);
			if (normals != null)
			{
				pNormals = Marshal.AllocHGlobal(numVertices * 12);
				Marshal.Copy(normals.SelectMany(n => new[] { (float)n.x, (float)n.y, (float)n.z }).ToArray(), 0, pNormals, numVertices * 3);
			}
			else
				this.pNormals = IntPtr.Zero;
			if (texcoords != null)
			{
				// Eight bytes hold the u and v floats of each vertex.
				pTexCoords = Marshal.AllocHGlobal(numVertices * 8);
				Marshal.Copy(texcoords.SelectMany(t => new[] { (float)t.u, (float)t.v }).ToArray(), 0, pTexCoords, numVertices * 2);
			}
			else
				this.pTexCoords = IntPtr.Zero;
			// Per-vertex colours are never filled by this constructor.
			pColors = IntPtr.Zero;

			numIndices = indices.Count;
			// Four bytes per int index.
			pIndices = Marshal.AllocHGlobal(numIndices * 4);
			Marshal.Copy(indices.ToArray(), 0, pIndices, numIndices);
		}

		/// <summary>
		/// FreeHGlobal does nothing for IntPtr.Zero, so missing normals, texcoords or colours are
		/// fine. Copies of this struct share the same pointers, so only one copy may be disposed,
		/// and only once.
		/// </summary>
		public void Dispose()
		{
			Marshal.FreeHGlobal(pVertices);
			Marshal.FreeHGlobal(pNormals);
			Marshal.FreeHGlobal(pTexCoords);
			Marshal.FreeHGlobal(pColors);
			Marshal.FreeHGlobal(pIndices);
		}
	}

	internal struct GfxLightData
	{
		public Stations.LightType	Type;
		public GfxVector3	Position;
		public GfxVector3	Direction;
		public GfxColor		Color;
		public float		AmbientIntensity;
		public float		DiffuseIntensity;
		public float		SpecularIntensity;
		public float		SpotAngle;
		public float		Range;
		public bool			ViewSpace;			// True if light is in View space, false if in World space
		public bool			CastShadows;

		public GfxLightData(Stations.Light l)
		{
			// A light of type None is passed to the renderer as Dynamic, and ViewSpace below then
			// marks it as a view-space light.
			Type = l.Type == Stations.LightType.None ? Stations.LightType.Dynamic : l.Type;
			// The renderer is given the opposite of the light's Direction.
			Direction = GfxVector3.FromDirection(-l.Direction);
			Position = GfxVector3.FromPoint(l.Position);
			Color = new GfxColor(l.Color);
			AmbientIntensity = l.AmbientIntensity;
			DiffuseIntensity = l.DiffuseIntensity;
			SpecularIntensity = l.SpecularIntensity;
			SpotAngle = (float)l.SpotAngle;
			// Range is a length and is scaled to millimetres; SpotAngle is copied unscaled.
			Range = (float)l.Range * 1000.0f;
			CastShadows = l.CastShadows;
			// Reads l.Type rather than the remapped Type field, so only a light that was None
			// becomes view-space.
			ViewSpace = l.Type == Stations.LightType.None;
		}
	}

	internal enum GfxEffectType
	{
		Default,
	}

	internal struct GfxEffectData
	{
		public GfxEffectType		type;
		public GfxMaterial			material;
		public IntPtr				pTexture;
		public IntPtr				pNormalMap;
		public IntPtr				pSphereEnvMap;
		public IntPtr				pCubeEnvMap;
		public Stations.BlendMode	blendMode;
		public float				textureLuminosity;

		public GfxEffectData(Stations.Material mat)
		{
			type = GfxEffectType.Default;
			material = new GfxMaterial(mat);
			// A missing base texture or normal map is passed as IntPtr.Zero.
			pTexture = mat.BaseTexture != null ? mat.BaseTexture.NativeTexture : IntPtr.Zero;
			pNormalMap = mat.NormalMap != null ? mat.NormalMap.NativeTexture : IntPtr.Zero;
			pCubeEnvMap = IntPtr.Zero;
			pSphereEnvMap = IntPtr.Zero;
			if (mat.EnvironmentMap != null)
			{
				// An environment map fills exactly one slot, cube or sphere, and the other stays
				// zero.
				if (mat.EnvironmentMap.IsCubeMap)
					pCubeEnvMap = mat.EnvironmentMap.NativeTexture;
				else
					pSphereEnvMap = mat.EnvironmentMap.NativeTexture;
			}
			blendMode = mat.BlendMode;
			textureLuminosity = mat.TextureLuminosity;
		}

		public Stations.Material ToMaterial()
		{
			// Rebuilds a Material from the stored colours. The environment map is taken from the
			// sphere pointer when it is set, otherwise from the cube pointer.
			return new Stations.Material(material.ambient.ToApi(), material.diffuse.ToApi(), material.specular.ToApi(), material.emission.ToApi(), material.shininess)
			{
				BaseTexture = GfxTextureService.EnsureTexture(pTexture),
				NormalMap = GfxTextureService.EnsureTexture(pNormalMap),
				EnvironmentMap = GfxTextureService.EnsureTexture(pSphereEnvMap != IntPtr.Zero ? pSphereEnvMap : pCubeEnvMap),
				BlendMode = blendMode,
				TextureLuminosity = textureLuminosity,
			};
		}
	}

	/// <summary>
	/// One face of a geometry shape. The buffers belong to the engine: Dispose hands them back once.
	/// </summary>
	internal struct GfxFaceData
	{
		public int numVertices;
		public IntPtr pVertices;
		public IntPtr pNormals;
		public IntPtr pTexCoords;
		public IntPtr pVertexWeights;
		public IntPtr pVertexWeightIndices;
		public int numCenterPoints;
		public IntPtr pCenterPoints;
		public int numMidPoints;
		public IntPtr pMidPoints;
		public int numEndPoints;
		public IntPtr pEndPoints;
		public int numTriIndices;
		public IntPtr pTriIndices;
		public int numWireIndices;
		public IntPtr pWireIndices;
		public GfxEffectData effect;
		public Stations.MeshFlags flags;

		public void Dispose()
		{
			// Passes this struct by reference so the native side can release the buffers it
			// allocated.
			GfxInterop.GeoShape_FreeFaceData(ref this);
		}
	}

	internal struct GfxPointCloudData
	{
		public int		numPoints;
		public IntPtr	points;
		public float	size;
		public GfxColor	color;
		public IntPtr	texture;
		public IntPtr	colors;

		public GfxPointCloudData(Vector3[] points, System.Drawing.Color color, System.Drawing.Color[] colors, double size)
		{
			numPoints = points.Length;
			// Three floats of four bytes each per point.
			this.points = Marshal.AllocHGlobal(points.Length * 3 * 4);
			Marshal.Copy(points.SelectMany(p => new[] { (float)(p.x * 1000), (float)(p.y * 1000), (float)(p.z * 1000) }).ToArray(), 0, this.points, points.Length * 3);
			this.size = (float)size;
			this.color = new GfxColor(color);
			// The built-in point texture is used only for sizes above 3, so size 2 leaves the
			// pointer zero.
			texture = size > 3 ? ApiServices.Graphics.TextureService.GetBuiltinTexture(GfxBuiltinTexture.Point).NativeTexture : IntPtr.Zero;
			// Per-point colours are copied only when their count matches the points; otherwise
			// only the single color applies.
			if (colors != null && colors.Length == points.Length)
			{
				// Each colour is stored as four floats, RGBA, in 0..1.
				this.colors = Marshal.AllocHGlobal(colors.Length * 4 * 4);
				Marshal.Copy(colors.SelectMany(c => new[] { (float)c.R / 255, (float)c.G / 255, (float)c.B / 255, (float)c.A / 255 }).ToArray(), 0, this.colors, colors.Length * 4);
			}
			else
				this.colors = IntPtr.Zero;
		}

		public void Dispose()
		{
			Marshal.FreeHGlobal(points);
			// The points buffer is always allocated by the constructor, but the colours buffer may
			// be absent.
			if (colors != IntPtr.Zero)
				Marshal.FreeHGlobal(colors);
		}
	}

	internal struct GfxParticleSystemData
	{
		public float		spawnRate;
		public float		lifeTime;
		public GfxVector3	startPositionRnd;
		public GfxVector3	startVelocity;
		public GfxVector3	startVelocityRnd;
		public GfxVector3	acceleration;
		public float		startSize;
		public float		startSizeRnd;
		public float		sizeRate;
		public GfxColor		color;
		public float		alphaRate;
		public IntPtr		texture;

		public GfxParticleSystemData(Stations.ParticleSystemData data)
		{
			spawnRate = data.SpawnRate;
			// Velocities and acceleration also go through FromPoint, so they are scaled by 1000
			// like positions.
			startPositionRnd = GfxVector3.FromPoint(data.StartPositionRnd);
			startVelocity = GfxVector3.FromPoint(data.StartVelocity);
			startVelocityRnd = GfxVector3.FromPoint(data.StartVelocityRnd);
			acceleration = GfxVector3.FromPoint(data.Acceleration);
			// Sizes and sizeRate are lengths and are scaled; alphaRate and lifeTime pass
			// unchanged.
			startSize = data.StartSize * 1000.0f;
			startSizeRnd = data.StartSizeRnd * 1000.0f;
			sizeRate = data.SizeRate * 1000.0f;
			alphaRate = data.OpacityRate;
			lifeTime = data.LifeTime;
			color = new GfxColor(data.Color);
			// Every particle system gets the built-in sprite texture.
			texture = ApiServices.Graphics.TextureService.GetBuiltinTexture(GfxBuiltinTexture.Sprite).NativeTexture;
		}

		private static GfxTexture _defaultTexture;
	}
}
