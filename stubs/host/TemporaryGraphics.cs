// Stand-in for the host program's API: temporary graphics of ABB.Robotics.RobotStudio.Stations.Forms.
// A collection records what was drawn (kind, transform, sizes, points, colour); a model that shows
// it rebuilds when ChangeCount moves on. Each graphic's display shape is made on first read of
// Shape by TemporaryGraphicCollection.ShapeBuilder, which the graphics service sets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ABB.Robotics.Math;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations.Forms
{
	/// <summary>
	/// Sphere: Radius at the origin. Cone: base of Radius at the origin, tip at z = Height. Line and
	/// LineStrip: Points. Circle (outline, LineWidth) and SurfaceCircle (filled): Radius in the xy plane.
	/// </summary>
	public enum TemporaryGraphicType { Sphere, Cone, Line, LineStrip, Circle, SurfaceCircle }

	public class TemporaryGraphic
	{
		internal TemporaryGraphicCollection _owner;
		IGfxShape _shape;

		internal TemporaryGraphic(TemporaryGraphicType type, Matrix4 transform, Color color)
		{
			Type = type;
			Transform = transform;
			Color = color;
		}

		public TemporaryGraphicType Type { get; }
		/// <summary>Places the geometry in the world (metres).</summary>
		public Matrix4 Transform { get; }
		public Color Color { get; }
		public double Radius { get; internal set; }
		public double Height { get; internal set; }
		/// <summary>Pixels.</summary>
		public double LineWidth { get; internal set; }
		public Vector3[] Points { get; internal set; }

		/// <summary>The display shape: built by ShapeBuilder on first read.</summary>
		public IGfxShape Shape
		{
			get
			{
				lock (this)
				{
					if (_shape == null && TemporaryGraphicCollection.ShapeBuilder != null)
						_shape = TemporaryGraphicCollection.ShapeBuilder(this);
					return _shape;
				}
			}
		}

		/// <summary>Removes the graphic from its collection and disposes its shape.</summary>
		public void Delete()
		{
			_owner?.Remove(this);
		}

		internal void DisposeShape()
		{
			lock (this)
			{
				_shape?.Dispose();
				_shape = null;
			}
		}
	}

	public class TemporaryGraphicCollection
	{
		readonly List<TemporaryGraphic> _graphics = new List<TemporaryGraphic>();

		/// <summary>Makes the display shape of a graphic; set by the graphics service.</summary>
		public static Func<TemporaryGraphic, IGfxShape> ShapeBuilder { get; set; }

		/// <summary>Grows with every draw and delete.</summary>
		public int ChangeCount { get; private set; }

		public TemporaryGraphic[] Graphics { get { lock (_graphics) return _graphics.ToArray(); } }

		public TemporaryGraphic DrawSphere(Vector3 center, double radius, Color color) =>
			Add(new TemporaryGraphic(TemporaryGraphicType.Sphere, new Matrix4(center), color) { Radius = radius });

		public TemporaryGraphic DrawCone(Matrix4 transform, double radius, double height, Color color) =>
			Add(new TemporaryGraphic(TemporaryGraphicType.Cone, transform, color) { Radius = radius, Height = height });

		public TemporaryGraphic DrawLine(Vector3 from, Vector3 to, double lineWidth, Color color) =>
			Add(new TemporaryGraphic(TemporaryGraphicType.Line, Matrix4.Identity, color) { LineWidth = lineWidth, Points = new[] { from, to } });

		public TemporaryGraphic DrawLineStrip(IEnumerable<Vector3> points, double lineWidth, Color color) =>
			Add(new TemporaryGraphic(TemporaryGraphicType.LineStrip, Matrix4.Identity, color) { LineWidth = lineWidth, Points = points.ToArray() });

		public TemporaryGraphic DrawCircle(Matrix4 transform, double radius, double lineWidth, Color color) =>
			Add(new TemporaryGraphic(TemporaryGraphicType.Circle, transform, color) { Radius = radius, LineWidth = lineWidth });

		public TemporaryGraphic DrawSurfaceCircle(Matrix4 transform, double radius, Color color) =>
			Add(new TemporaryGraphic(TemporaryGraphicType.SurfaceCircle, transform, color) { Radius = radius });

		TemporaryGraphic Add(TemporaryGraphic graphic)
		{
			lock (_graphics)
			{
				graphic._owner = this;
				_graphics.Add(graphic);
				ChangeCount++;
			}
			return graphic;
		}

		internal void Remove(TemporaryGraphic graphic)
		{
			lock (_graphics)
			{
				if (!_graphics.Remove(graphic)) return;
				graphic._owner = null;
				ChangeCount++;
			}
			graphic.DisposeShape();
		}
	}
}
