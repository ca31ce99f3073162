// Stand-in for the host program's API: the math types of ABB.Robotics.Math (vectors, matrices with
// columns x, y, z, t applied as M * v, bounding boxes, planes n·p + d = 0, rays, circles), only the
// members the graphics service uses.
using System;

namespace ABB.Robotics.Math
{
	public enum Axis { None = 0, X = 1, AxisX = 1, Y = 2, AxisY = 2, Z = 3, AxisZ = 3 }

	public struct Vector2
	{
		public double u, v;
		public Vector2(double u, double v) { this.u = u; this.v = v; }
	}

	public struct Vector3
	{
		public double x, y, z;

		public Vector3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

		/// <summary>The x, y, z of <paramref name="v"/>, divided by w when <paramref name="homogenize"/> is set.</summary>
		public Vector3(Vector4 v, bool homogenize)
		{
			double s = homogenize ? 1 / v.w : 1;
			x = v.x * s; y = v.y * s; z = v.z * s;
		}

		public Vector3(Axis axis)
		{
			this = axis == Axis.X ? XVector : axis == Axis.Y ? YVector : axis == Axis.Z ? ZVector
				: throw new ArgumentException("No axis", nameof(axis));
		}

		public static Vector3 ZeroVector => new Vector3(0, 0, 0);
		public static Vector3 XVector => new Vector3(1, 0, 0);
		public static Vector3 YVector => new Vector3(0, 1, 0);
		public static Vector3 ZVector => new Vector3(0, 0, 1);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
		public static Vector3 operator *(Vector3 a, double s) => new Vector3(a.x * s, a.y * s, a.z * s);
		public static Vector3 operator *(double s, Vector3 a) => a * s;
		public static Vector3 operator /(Vector3 a, double s) => new Vector3(a.x / s, a.y / s, a.z / s);
		public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override bool Equals(object obj) => obj is Vector3 v && v == this;
		public override int GetHashCode() => (x, y, z).GetHashCode();
		public override string ToString() => $"({x}, {y}, {z})";

		public double Dot(Vector3 b) => x * b.x + y * b.y + z * b.z;
		public Vector3 Cross(Vector3 b) => new Vector3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
		public double SquareLength() => Dot(this);
		public double Length() => System.Math.Sqrt(SquareLength());
		public double Distance(Vector3 b) => (this - b).Length();

		/// <summary>Angle in radians (0..π) between this and <paramref name="b"/>.</summary>
		public double Angle(Vector3 b) => System.Math.Atan2(Cross(b).Length(), Dot(b));

		/// <summary>Scales this to unit length in place (a zero vector stays zero).</summary>
		public void Normalize()
		{
			double l = Length();
			if (l > 0) this = this / l;
		}

		public Vector3 Normalized()
		{
			var v = this;
			v.Normalize();
			return v;
		}

		/// <summary>A unit vector perpendicular to this.</summary>
		public Vector3 Normal()
		{
			double ax = System.Math.Abs(x), ay = System.Math.Abs(y), az = System.Math.Abs(z);
			return Cross(ax <= ay && ax <= az ? XVector : ay <= az ? YVector : ZVector).Normalized();
		}

		/// <summary>This rotated by <paramref name="angle"/> radians about <paramref name="axis"/> (right hand).</summary>
		public Vector3 Rotate(Vector3 axis, double angle)
		{
			var k = axis.Normalized();
			double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
			return this * c + k.Cross(this) * s + k * (k.Dot(this) * (1 - c));
		}

		/// <summary>Turns this towards <paramref name="to"/> by the fraction <paramref name="t"/> of the angle
		/// between them; the length goes linearly from this length to that of <paramref name="to"/>.</summary>
		public Vector3 SphericalInterpolate(Vector3 to, double t)
		{
			double angle = Angle(to), len = Length();
			if (angle < 1e-9 || len == 0)
				return this * (1 - t) + to * t;
			var axis = Cross(to);
			if (axis.SquareLength() < 1e-18 * len * len)
				axis = Normal();
			return Rotate(axis, t * angle) * (((1 - t) * len + t * to.Length()) / len);
		}
	}

	public struct Vector4
	{
		public double x, y, z, w;
		public Vector4(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public Vector4(Vector3 v, double w) : this(v.x, v.y, v.z, w) { }
	}

	/// <summary>4x4 matrix stored as the columns x, y, z, t; applied to column vectors (M * v).</summary>
	public struct Matrix4
	{
		public Vector4 x, y, z, t;

		public Matrix4(Vector4 x, Vector4 y, Vector4 z, Vector4 t) { this.x = x; this.y = y; this.z = z; this.t = t; }

		/// <summary>Frame with the axes <paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/> at the origin <paramref name="t"/>.</summary>
		public Matrix4(Vector3 x, Vector3 y, Vector3 z, Vector3 t)
			: this(new Vector4(x, 0), new Vector4(y, 0), new Vector4(z, 0), new Vector4(t, 1)) { }

		/// <summary>Translation by <paramref name="translation"/>.</summary>
		public Matrix4(Vector3 translation) : this(Vector3.XVector, Vector3.YVector, Vector3.ZVector, translation) { }

		/// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/> through the origin.</summary>
		public Matrix4(Vector3 axis, double angle)
			: this(Vector3.XVector.Rotate(axis, angle), Vector3.YVector.Rotate(axis, angle), Vector3.ZVector.Rotate(axis, angle), Vector3.ZeroVector) { }

		public static Matrix4 Identity => new Matrix4(Vector3.ZeroVector);

		public Vector3 Translation => new Vector3(t, false);

		public static Vector4 operator *(Matrix4 m, Vector4 v) => new Vector4(
			m.x.x * v.x + m.y.x * v.y + m.z.x * v.z + m.t.x * v.w,
			m.x.y * v.x + m.y.y * v.y + m.z.y * v.z + m.t.y * v.w,
			m.x.z * v.x + m.y.z * v.y + m.z.z * v.z + m.t.z * v.w,
			m.x.w * v.x + m.y.w * v.y + m.z.w * v.z + m.t.w * v.w);

		public static Matrix4 operator *(Matrix4 a, Matrix4 b) => new Matrix4(a * b.x, a * b.y, a * b.z, a * b.t);

		public Vector3 MultiplyPoint(Vector3 p) => new Vector3(this * new Vector4(p, 1), true);
		public Vector3 MultiplyVector(Vector3 v) => new Vector3(this * new Vector4(v, 0), false);

		public Vector3 GetAxisVector(Axis axis) =>
			new Vector3(axis == Axis.X ? x : axis == Axis.Y ? y : axis == Axis.Z ? z : throw new ArgumentException("No axis", nameof(axis)), false);

		public bool IsIdentity()
		{
			var d = ToArray(this);
			for (int r = 0; r < 4; r++)
				for (int c = 0; c < 4; c++)
					if (System.Math.Abs(d[r, c] - (r == c ? 1 : 0)) > 1e-12) return false;
			return true;
		}

		/// <summary>Inverts in place, assuming a rotation plus translation.</summary>
		public void InvertRigid()
		{
			var tr = Translation;
			var rt = new Matrix4(new Vector4(x.x, y.x, z.x, 0), new Vector4(x.y, y.y, z.y, 0), new Vector4(x.z, y.z, z.z, 0), new Vector4(0, 0, 0, 1));
			rt.t = new Vector4(-rt.MultiplyVector(tr), 1);
			this = rt;
		}

		public Matrix4 InverseRigid()
		{
			var m = this;
			m.InvertRigid();
			return m;
		}

		/// <summary>Inverts any invertible matrix in place (Gauss-Jordan with partial pivoting).</summary>
		public void Invert()
		{
			var a = ToArray(this);
			var inv = ToArray(Identity);
			for (int c = 0; c < 4; c++)
			{
				int p = c;
				for (int r = c + 1; r < 4; r++)
					if (System.Math.Abs(a[r, c]) > System.Math.Abs(a[p, c])) p = r;
				if (a[p, c] == 0) throw new InvalidOperationException("Matrix is singular");
				for (int k = 0; k < 4; k++)
				{
					(a[c, k], a[p, k]) = (a[p, k], a[c, k]);
					(inv[c, k], inv[p, k]) = (inv[p, k], inv[c, k]);
				}
				double f = 1 / a[c, c];
				for (int k = 0; k < 4; k++) { a[c, k] *= f; inv[c, k] *= f; }
				for (int r = 0; r < 4; r++)
				{
					if (r == c || a[r, c] == 0) continue;
					double g = a[r, c];
					for (int k = 0; k < 4; k++) { a[r, k] -= g * a[c, k]; inv[r, k] -= g * inv[c, k]; }
				}
			}
			Vector4 Col(int c) => new Vector4(inv[0, c], inv[1, c], inv[2, c], inv[3, c]);
			this = new Matrix4(Col(0), Col(1), Col(2), Col(3));
		}

		/// <summary>Rotates this frame in place by <paramref name="angle"/> radians about the line through
		/// <paramref name="center"/> along <paramref name="axis"/>.</summary>
		public void Rotate(Vector3 center, Vector3 axis, double angle)
		{
			var r = new Matrix4(axis, angle);
			r.t = new Vector4(center - r.MultiplyVector(center), 1);
			this = r * this;
		}

		static double[,] ToArray(Matrix4 m)
		{
			var a = new double[4, 4];
			Vector4[] cols = { m.x, m.y, m.z, m.t };
			for (int c = 0; c < 4; c++)
			{
				a[0, c] = cols[c].x; a[1, c] = cols[c].y; a[2, c] = cols[c].z; a[3, c] = cols[c].w;
			}
			return a;
		}
	}

	/// <summary>Axis-aligned box; invalid (empty) while any min component exceeds max.</summary>
	public struct BoundingBox
	{
		public Vector3 min, max;

		public BoundingBox(Vector3 min, Vector3 max) { this.min = min; this.max = max; }

		public static BoundingBox Empty => new BoundingBox(
			new Vector3(double.MaxValue, double.MaxValue, double.MaxValue), new Vector3(-double.MaxValue, -double.MaxValue, -double.MaxValue));

		bool Valid => min.x <= max.x && min.y <= max.y && min.z <= max.z;

		/// <summary>The smallest box holding both (Empty adds nothing).</summary>
		public static BoundingBox operator +(BoundingBox a, BoundingBox b) => new BoundingBox(
			new Vector3(System.Math.Min(a.min.x, b.min.x), System.Math.Min(a.min.y, b.min.y), System.Math.Min(a.min.z, b.min.z)),
			new Vector3(System.Math.Max(a.max.x, b.max.x), System.Math.Max(a.max.y, b.max.y), System.Math.Max(a.max.z, b.max.z)));

		public static bool operator ==(BoundingBox a, BoundingBox b) => a.min == b.min && a.max == b.max;
		public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);
		public override bool Equals(object obj) => obj is BoundingBox b && b == this;
		public override int GetHashCode() => (min, max).GetHashCode();

		/// <summary>The overlap of both boxes (invalid when they do not overlap).</summary>
		public BoundingBox Intersect(BoundingBox b) => new BoundingBox(
			new Vector3(System.Math.Max(min.x, b.min.x), System.Math.Max(min.y, b.min.y), System.Math.Max(min.z, b.min.z)),
			new Vector3(System.Math.Min(max.x, b.max.x), System.Math.Min(max.y, b.max.y), System.Math.Min(max.z, b.max.z)));

		public Vector3 Center() => (min + max) * 0.5;
		public double Diameter() => (max - min).Length();

		public bool Contains(Vector3 p) =>
			p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

		/// <summary>This box grown by <paramref name="d"/> on every side.</summary>
		public BoundingBox Expand(double d)
		{
			var v = new Vector3(d, d, d);
			return new BoundingBox(min - v, max + v);
		}

		/// <summary>The axis-aligned box around the eight transformed corners.</summary>
		public BoundingBox TransformAffine(Matrix4 m)
		{
			if (!Valid) return this;
			var result = Empty;
			for (int i = 0; i < 8; i++)
			{
				var p = m.MultiplyPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
				result += new BoundingBox(p, p);
			}
			return result;
		}
	}

	/// <summary>The plane x·px + y·py + z·pz + d = 0 with the unit normal (x, y, z).</summary>
	public struct Plane
	{
		public double x, y, z, d;

		/// <summary>The plane n·p + d = 0.</summary>
		public Plane(Vector3 normal, double d)
		{
			double l = normal.Length();
			x = normal.x / l; y = normal.y / l; z = normal.z / l; this.d = d / l;
		}

		/// <summary>The plane through <paramref name="point"/> perpendicular to <paramref name="normal"/>.</summary>
		public Plane(Vector3 normal, Vector3 point) : this(normal, 0)
		{
			d = -Normal.Dot(point);
		}

		/// <summary>The plane through three points; the normal is (p2 - p1) × (p3 - p1).</summary>
		public Plane(Vector3 p1, Vector3 p2, Vector3 p3) : this((p2 - p1).Cross(p3 - p1), p1) { }

		Vector3 Normal => new Vector3(x, y, z);

		public Vector3 ProjectPoint(Vector3 p) => p - Normal * (Normal.Dot(p) + d);

		/// <summary>Where the line through <paramref name="a"/> and <paramref name="b"/> meets the plane;
		/// false when they are parallel.</summary>
		public bool Intersect(Vector3 a, Vector3 b, out Vector3 point) => Intersect(a, b, out point, out _, false);

		/// <summary>Where the segment from <paramref name="a"/> to <paramref name="b"/> crosses the plane, and
		/// <paramref name="distance"/> from <paramref name="a"/> to there; false when it does not cross.</summary>
		public bool Intersect(Vector3 a, Vector3 b, out Vector3 point, out double distance) => Intersect(a, b, out point, out distance, true);

		bool Intersect(Vector3 a, Vector3 b, out Vector3 point, out double distance, bool segment)
		{
			var dir = b - a;
			double den = Normal.Dot(dir), s = -(Normal.Dot(a) + d) / den;
			if (den == 0 || double.IsNaN(s))
			{
				point = a;
				distance = 0;
				return false;
			}
			point = a + dir * s;
			distance = s * dir.Length();
			return !segment || (s >= 0 && s <= 1);
		}
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
	}

	public static class MathFunctions
	{
		/// <summary>The circle through three points: false when they are (nearly) on one line. The normal is
		/// oriented so that p1 → p2 → p3 turns positively about it.</summary>
		public static bool ThreePointCircle(Vector3 p1, Vector3 p2, Vector3 p3, out double radius, out Vector3 center, out Vector3 normal)
		{
			Vector3 a = p1 - p3, b = p2 - p3, n = a.Cross(b);
			double n2 = n.SquareLength();
			if (n2 <= 1e-18 * a.SquareLength() * b.SquareLength())
			{
				radius = 0;
				center = normal = Vector3.ZeroVector;
				return false;
			}
			center = p3 + (b * a.SquareLength() - a * b.SquareLength()).Cross(n) / (2 * n2);
			radius = (p1 - center).Length();
			normal = (p2 - p1).Cross(p3 - p2).Normalized();
			return true;
		}
	}
}
