using System;
using System.Collections.Generic;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Collects triangle or line geometry in metres and turns it into a native simple shape.
	/// Triangles wind counter-clockwise seen from the side their normals point to.
	/// </summary>
	internal class GfxSimpleShapeHelper
	{
		public List<Vector3> Vertices { get; } = new List<Vector3>();
		public List<Vector3> Normals { get; } = new List<Vector3>();
		public List<int> Indices { get; } = new List<int>();

		// The pick type each dynamic shape was built with, so a rewrite keeps it.
		private static readonly Dictionary<IntPtr, PickResultType> _dynamicPickTypes = new Dictionary<IntPtr, PickResultType>();

		public void AddSphere(int segments, Vector3 center, double radius)
		{
			int rings = Math.Max(2, segments / 2);
			int first = Vertices.Count;
			for (int i = 0; i <= rings; i++)
			{
				double theta = Math.PI * i / rings;
				for (int j = 0; j <= segments; j++)
				{
					double phi = 2 * Math.PI * j / segments;
					var n = new Vector3(Math.Sin(theta) * Math.Cos(phi), Math.Sin(theta) * Math.Sin(phi), Math.Cos(theta));
					Vertices.Add(center + n * radius);
					Normals.Add(n);
				}
			}
			for (int i = 0; i < rings; i++)
			{
				for (int j = 0; j < segments; j++)
				{
					int a = first + i * (segments + 1) + j, b = a + segments + 1;
					// The triangle touching a pole would be degenerate, so it is left out.
					if (i > 0)
						Indices.AddRange(new[] { a, b, a + 1 });
					if (i < rings - 1)
						Indices.AddRange(new[] { a + 1, b, b + 1 });
				}
			}
		}

		/// <summary>
		/// A (possibly tapered) cylinder from p0 to p1, closed at each end whose radius is not 0;
		/// a radius of 0 makes that end a cone tip.
		/// </summary>
		public void AddCylinder(int segments, Vector3 p0, double r0, Vector3 p1, double r1)
		{
			Vector3 axis = p1 - p0;
			double h = axis.Length();
			if (h <= 0)
				return;
			axis = axis * (1 / h);
			Vector3 u, w;
			Basis(axis, out u, out w);

			int first = Vertices.Count;
			for (int j = 0; j <= segments; j++)
			{
				double phi = 2 * Math.PI * j / segments;
				Vector3 dir = u * Math.Cos(phi) + w * Math.Sin(phi);
				// The side normal leans along the axis by the taper, so cones are lit correctly.
				Vector3 n = dir * h + axis * (r0 - r1);
				n.Normalize();
				Vertices.Add(p0 + dir * r0);
				Normals.Add(n);
				Vertices.Add(p1 + dir * r1);
				Normals.Add(n);
			}
			for (int j = 0; j < segments; j++)
			{
				// At a cone tip (radius 0) one of the two triangles would be degenerate.
				int b = first + 2 * j;
				if (r0 > 0)
					Indices.AddRange(new[] { b, b + 2, b + 1 });
				if (r1 > 0)
					Indices.AddRange(new[] { b + 1, b + 2, b + 3 });
			}
			if (r0 > 0)
				AddDisc(segments, p0, r0, -axis, u, -w);
			if (r1 > 0)
				AddDisc(segments, p1, r1, axis, u, w);
		}

		public void AddBox(Vector3 min, Vector3 max)
		{
			var c = new Vector3[8];
			for (int i = 0; i < 8; i++)
				c[i] = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
			AddQuad(c[0], c[4], c[6], c[2], new Vector3(-1, 0, 0));
			AddQuad(c[1], c[3], c[7], c[5], new Vector3(1, 0, 0));
			AddQuad(c[0], c[1], c[5], c[4], new Vector3(0, -1, 0));
			AddQuad(c[2], c[6], c[7], c[3], new Vector3(0, 1, 0));
			AddQuad(c[0], c[2], c[3], c[1], new Vector3(0, 0, -1));
			AddQuad(c[4], c[5], c[7], c[6], new Vector3(0, 0, 1));
		}

		/// <summary>
		/// Line list through the points; closed joins the last point back to the first.
		/// </summary>
		public void AddLines(bool closed, params Vector3[] points)
		{
			int first = Vertices.Count;
			Vertices.AddRange(points);
			for (int i = 0; i + 1 < points.Length; i++)
				Indices.AddRange(new[] { first + i, first + i + 1 });
			if (closed && points.Length > 2)
				Indices.AddRange(new[] { first + points.Length - 1, first });
		}

		/// <summary>
		/// An open tube of the given radius along the positions, its rings carried along the path
		/// without twisting. firstBuild tells a first build from the refresh of an existing dynamic
		/// shape; both build the whole mesh, since the number of positions may change in between.
		/// </summary>
		public void AddCable(int segments, double radius, Vector3[] positions, bool firstBuild)
		{
			int first = Vertices.Count;
			Vector3 u = default(Vector3), w = default(Vector3);
			int rings = 0;
			for (int i = 0; i < positions.Length; i++)
			{
				Vector3 t = positions[Math.Min(i + 1, positions.Length - 1)] - positions[Math.Max(i - 1, 0)];
				if (t.Length() <= 0)
					continue;
				t.Normalize();
				// Parallel transport: the previous ring's axis minus its tangent part, unless the
				// path turns so sharply that nothing is left of it.
				Vector3 v = u - t * u.Dot(t);
				if (rings == 0 || v.Length() < 1e-6)
					Basis(t, out u, out w);
				else
				{
					u = v * (1 / v.Length());
					w = t.Cross(u);
				}
				for (int j = 0; j <= segments; j++)
				{
					double phi = 2 * Math.PI * j / segments;
					Vector3 n = u * Math.Cos(phi) + w * Math.Sin(phi);
					Vertices.Add(positions[i] + n * radius);
					Normals.Add(n);
				}
				rings++;
			}
			for (int i = 0; i + 1 < rings; i++)
			{
				for (int j = 0; j < segments; j++)
				{
					int a = first + i * (segments + 1) + j, b = a + segments + 1;
					Indices.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
				}
			}
		}

		public IntPtr CreateTriangleShape(Material mat, MeshFlags flags, PickResultType pickType, bool dynamic)
		{
			return CreateShape(new GfxSimpleShapeData(GfxPrimitiveType.TriangleList, flags, mat, 0, Vertices, Normals, null, Indices), pickType, dynamic);
		}

		public IntPtr CreateWireShape(Material mat, float lineWidth, PickResultType pickType)
		{
			return CreateShape(new GfxSimpleShapeData(GfxPrimitiveType.LineList, MeshFlags.None, mat, lineWidth, Vertices, null, null, Indices), pickType, false);
		}

		/// <summary>
		/// Rewrites the geometry of a shape made by CreateTriangleShape(..., dynamic: true), keeping
		/// the material and pick type it has.
		/// </summary>
		public void UpdateDynamicShape(IntPtr nativeShape)
		{
			GfxEffectData effect;
			Material mat = GfxInterop.Shape_GetEffect(nativeShape, -1, 0, out effect) ? effect.ToMaterial() : new Material(System.Drawing.Color.White);
			var data = new GfxSimpleShapeData(GfxPrimitiveType.TriangleList, 0, mat, 0, Vertices, Normals, null, Indices);
			lock (_dynamicPickTypes)
				_dynamicPickTypes.TryGetValue(nativeShape, out data.pickType);
			GfxInterop.Shape_UpdateSimpleShape(nativeShape, data);
			data.Dispose();
		}

		private static IntPtr CreateShape(GfxSimpleShapeData data, PickResultType pickType, bool dynamic)
		{
			data.pickType = pickType;
			IntPtr shape = GfxInterop.Shape_CreateSimpleShape(data, dynamic);
			data.Dispose();
			if (dynamic)
				lock (_dynamicPickTypes)
					_dynamicPickTypes[shape] = pickType;
			return shape;
		}

		/// <summary>
		/// Two unit vectors u, w with u × w = axis.
		/// </summary>
		private static void Basis(Vector3 axis, out Vector3 u, out Vector3 w)
		{
			u = axis.Cross(Math.Abs(axis.x) < 0.9 ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0));
			u.Normalize();
			w = axis.Cross(u);
		}

		/// <summary>
		/// A disc facing n; u × w must equal n so the fan winds counter-clockwise around it.
		/// </summary>
		private void AddDisc(int segments, Vector3 center, double radius, Vector3 n, Vector3 u, Vector3 w)
		{
			int first = Vertices.Count;
			Vertices.Add(center);
			Normals.Add(n);
			for (int j = 0; j <= segments; j++)
			{
				double phi = 2 * Math.PI * j / segments;
				Vertices.Add(center + (u * Math.Cos(phi) + w * Math.Sin(phi)) * radius);
				Normals.Add(n);
			}
			for (int j = 0; j < segments; j++)
				Indices.AddRange(new[] { first, first + j + 1, first + j + 2 });
		}

		/// <summary>
		/// A quad p0..p3 given around its outline, wound so that it faces n.
		/// </summary>
		private void AddQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n)
		{
			int first = Vertices.Count;
			Vertices.AddRange(new[] { p0, p1, p2, p3 });
			Normals.AddRange(new[] { n, n, n, n });
			if ((p1 - p0).Cross(p2 - p0).Dot(n) >= 0)
				Indices.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
			else
				Indices.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
		}
	}
}
