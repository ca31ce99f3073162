// Stand-in for the host program's API: the station objects of ABB.Robotics.RobotStudio.Stations
// (station, components, parts, frames, cameras, lights, clip plane, markups, point clouds, particle
// systems, cables, conveyors) as plain data holders with their graphics data.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
	public interface IHasGraphicComponents
	{
		IEnumerable<GraphicComponent> GraphicComponents { get; }
	}

	/// <summary>The root of a station's tree; set its Parent to a Project to place it in one.</summary>
	public class Station : StationObject, IHasGraphicComponents
	{
		public Station(string name = "Station") : base(name, false) { }

		public static Station ActiveStation { get; set; }

		public IList<Camera> Cameras => Children<Camera>().ToList();
		public LightCollection Lights => new LightCollection(Children<Light>());
		public IEnumerable<GraphicComponent> GraphicComponents => Children<GraphicComponent>();
		public TemporaryGraphicCollection TemporaryGraphics { get; } = new TemporaryGraphicCollection();
	}

	public class GraphicComponent : StationObject
	{
		internal readonly List<Part> _skinParts = new List<Part>();
		bool _detectable = true;

		public GraphicComponent(string name, GfxShapeType shapeType = GfxShapeType.None) : base(name, true, shapeType)
		{
			Transform = new Transform(Gfx);
		}

		public Transform Transform { get; }
		public bool Detectable { get => _detectable; set => Set(ref _detectable, value); }

		/// <summary>Parts whose skeleton uses this component as a bone.</summary>
		public IEnumerable<Part> GetSkinParts() { lock (_skinParts) return _skinParts.ToArray(); }

		/// <summary>The box of the shape and of the child components, in this component's frame or the world.</summary>
		public BoundingBox GetBoundingBox(bool global)
		{
			BoundingBox box = Gfx.Shape != null ? Gfx.Shape.GetBoundingBox(-1) : BoundingBox.Empty;
			foreach (GraphicComponent c in Children<GraphicComponent>())
				box += c.GetBoundingBox(false).TransformAffine(c.Gfx.Matrix);
			return global ? box.TransformAffine(Gfx.GlobalMatrix) : box;
		}
	}

	public class Mechanism : GraphicComponent, IHasGraphicComponents
	{
		public Mechanism(string name) : base(name) { }

		public IEnumerable<GraphicComponent> GraphicComponents => Children<GraphicComponent>();
	}

	/// <summary>A part; its geometry is Gfx.Shape (a geometry shape from the shape factory).</summary>
	public class Part : GraphicComponent
	{
		readonly List<Body> _bodies = new List<Body>();
		Skeleton _skeleton;

		public Part(string name) : base(name, GfxShapeType.StationPart) { }

		/// <summary>The bodies of the part's shape (not children in the tree).</summary>
		public IEnumerable<IGfxObject> GetGfxEntities() { lock (_bodies) return _bodies.ToArray(); }

		internal void AddBody(Body body) { lock (_bodies) _bodies.Add(body); }

		public Skeleton GetSkeleton() => _skeleton;

		/// <summary>Skins the part to bones (one inverse bind matrix per bone).</summary>
		public void SetSkeleton(IList<GraphicComponent> bones, IList<Matrix4> inverseBindMatrices)
		{
			_skeleton = new Skeleton(bones, inverseBindMatrices);
			foreach (GraphicComponent bone in bones)
				lock (bone._skinParts) bone._skinParts.Add(this);
			Notify(GfxChange.StructureChanged, null);
		}

		/// <summary>How a box (placed by boxTransform) meets the part's geometry, by the service's collision detector.</summary>
		public IntersectionType IntersectVolume(BoundingBox box, Matrix4 boxTransform)
		{
			var shape = Gfx.Shape as IGfxGeoShape;
			return shape == null ? IntersectionType.None
				: ApiServices.Graphics.CollisionDetector.IntersectVolume(shape, Gfx.GlobalMatrix, box, boxTransform);
		}
	}

	/// <summary>A body of a part: render states on it address the part's shape.</summary>
	public class Body : StationObject
	{
		public Body(Part part, string name) : base(name, true, GfxShapeType.StationPart)
		{
			Parent = part;
			Gfx._shapeObject = part;
			part.AddBody(this);
		}
	}

	public class Skeleton
	{
		public Skeleton(IList<GraphicComponent> bones, IList<Matrix4> inverseBindMatrices)
		{
			Bones = bones;
			InverseBindMatrices = inverseBindMatrices;
		}

		public IList<GraphicComponent> Bones { get; }
		public IList<Matrix4> InverseBindMatrices { get; }
	}

	public class Frame : StationObject
	{
		bool _showName;
		double _frameSize = 0.1;

		public Frame(string name) : base(name) { }

		public bool ShowName { get => _showName; set => Set(ref _showName, value); }
		public double FrameSize { get => _frameSize; set => Set(ref _frameSize, value); }
	}

	/// <summary>A camera; its matrix follows the view (origin at LookFrom, z towards LookAt, y up).</summary>
	public class Camera : StationObject
	{
		Vector3 _lookAt, _lookFrom = new Vector3(3, 3, 2), _up = Vector3.ZVector;
		double _fieldOfView = 45;
		GraphicProjection _projection;
		double _lockRotate = -1, _lockTranslate = -1, _lockZoom = -1;

		public Camera(string name) : base(name) { UpdateMatrix(); }

		public Vector3 LookAt => _lookAt;
		public Vector3 LookFrom => _lookFrom;
		public Vector3 UpDirection => _up;
		/// <summary>Degrees.</summary>
		public double FieldOfView { get => _fieldOfView; set => Set(ref _fieldOfView, value); }
		public GraphicProjection Projection { get => _projection; set => Set(ref _projection, value); }
		/// <summary>How far (radians) the view may turn from the camera; negative: unlocked.</summary>
		public double LockRotate { get => _lockRotate; set => Set(ref _lockRotate, value); }
		/// <summary>How far (metres) the look-at point may move; negative: unlocked.</summary>
		public double LockTranslate { get => _lockTranslate; set => Set(ref _lockTranslate, value); }
		/// <summary>How far (metres) the view may zoom; negative: unlocked.</summary>
		public double LockZoom { get => _lockZoom; set => Set(ref _lockZoom, value); }

		public void SetView(Vector3 lookAt, Vector3 lookFrom, Vector3 upDirection)
		{
			_lookAt = lookAt;
			_lookFrom = lookFrom;
			_up = upDirection;
			UpdateMatrix();
			Notify(GfxChange.PropertyValue, null);
		}

		void UpdateMatrix()
		{
			Vector3 z = (_lookAt - _lookFrom).Normalized();
			Vector3 x = _up.Cross(z);
			x = x.Length() < 1e-9 ? z.Normal() : x.Normalized();
			Gfx.Matrix = new Matrix4(x, z.Cross(x), z, _lookFrom);
		}
	}

	/// <summary>A light at its matrix's origin, shining along its z axis (Type None: in view space).</summary>
	public class Light : StationObject
	{
		LightType _type = LightType.Dynamic;
		bool _enabled = true, _castShadows;
		Color _color = Color.White;
		double _range = 10, _spotAngle = 0.5;
		float _ambient, _diffuse = 1, _specular = 1;

		public Light(string name) : base(name) { }

		public LightType Type { get => _type; set => Set(ref _type, value); }
		/// <summary>Raises Enabled.</summary>
		public bool Enabled { get => _enabled; set => Set(ref _enabled, value, GfxChange.Enabled); }
		public bool CastShadows { get => _castShadows; set => Set(ref _castShadows, value); }
		public Color Color { get => _color; set => Set(ref _color, value); }
		/// <summary>Metres.</summary>
		public double Range { get => _range; set => Set(ref _range, value); }
		/// <summary>Radians.</summary>
		public double SpotAngle { get => _spotAngle; set => Set(ref _spotAngle, value); }
		public float AmbientIntensity { get => _ambient; set => Set(ref _ambient, value); }
		public float DiffuseIntensity { get => _diffuse; set => Set(ref _diffuse, value); }
		public float SpecularIntensity { get => _specular; set => Set(ref _specular, value); }
		public Vector3 Position => Gfx.GlobalMatrix.Translation;
		public Vector3 Direction => Gfx.GlobalMatrix.GetAxisVector(Axis.Z);
	}

	/// <summary>The lights a view uses (e.g. Station.Lights, enumerated live).</summary>
	public class LightCollection : IEnumerable<Light>
	{
		readonly IEnumerable<Light> _lights;

		public LightCollection(IEnumerable<Light> lights) { _lights = lights; }

		public IEnumerator<Light> GetEnumerator() => _lights.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class GraphicsRoot : StationObject
	{
		public GraphicsRoot() : base("GraphicsRoot", false) { }

		/// <summary>A head light in view space and a shadow-casting light from above.</summary>
		public static IEnumerable<Light> CreateDefaultLights()
		{
			var head = new Light("Head light") { Type = LightType.None, AmbientIntensity = 0.2f, SpecularIntensity = 0.5f };
			head.Gfx.Matrix = new Matrix4(Vector3.XVector, -Vector3.YVector, -Vector3.ZVector, Vector3.ZeroVector);
			var top = new Light("Top light") { Type = LightType.Directional, DiffuseIntensity = 0.5f, SpecularIntensity = 0, CastShadows = true };
			top.Gfx.Matrix = new Matrix4(Vector3.XVector, -Vector3.YVector, -Vector3.ZVector, new Vector3(0, 0, 10));
			return new[] { head, top };
		}
	}

	/// <summary>The plane z = 0 of its matrix, normal along z; moving it raises PropertyValue too.</summary>
	public class ClipPlane : StationObject
	{
		public ClipPlane(string name) : base(name) { }

		public Plane Plane => new Plane(Gfx.GlobalMatrix.GetAxisVector(Axis.Z), Gfx.GlobalMatrix.Translation);

		internal override void OnMatrixChanged() => Notify(GfxChange.PropertyValue, null);
	}

	public class Markup : StationObject
	{
		string _text;
		float _fontSize = 12;
		Color _textColor = Color.Black, _backgroundColor = Color.LightYellow;
		Bitmap _image;

		public Markup(string name, string text) : base(name) { _text = text; }

		public string Text { get => _text; set => Set(ref _text, value); }
		public float FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
		public Color TextColor { get => _textColor; set => Set(ref _textColor, value); }
		public Color BackgroundColor { get => _backgroundColor; set => Set(ref _backgroundColor, value); }
		public Bitmap Image { get => _image; set => Set(ref _image, value); }
	}

	public class PointCloud : StationObject
	{
		Vector3[] _points;
		Color[] _colors;
		Color _color = Color.White;
		double _pointSize = 1;

		public PointCloud(string name, Vector3[] points) : base(name) { _points = points; }

		public Vector3[] Points { get => _points; set => Set(ref _points, value); }
		/// <summary>One per point, or null for Color.</summary>
		public Color[] Colors { get => _colors; set => Set(ref _colors, value); }
		public Color Color { get => _color; set => Set(ref _color, value); }
		public double PointSize { get => _pointSize; set => Set(ref _pointSize, value); }
	}

	public class ParticleSystem : StationObject
	{
		ParticleSystemData _data;

		public ParticleSystem(string name, ParticleSystemData data) : base(name) { _data = data; }

		public ParticleSystemData Data { get => _data; set => Set(ref _data, value); }
	}

	/// <summary>Emitter settings; lengths in metres, times in seconds.</summary>
	public class ParticleSystemData
	{
		public float SpawnRate = 10, LifeTime = 1, StartSize = 0.01f, StartSizeRnd, SizeRate, OpacityRate = -1;
		public Vector3 StartPositionRnd, StartVelocity = new Vector3(0, 0, 0.5), StartVelocityRnd, Acceleration;
		public Color Color = Color.White;
	}

	public class Cable : StationObject
	{
		Vector3[] _positions;
		double _radius = 0.01;
		Color _color = Color.Black;

		public Cable(string name, Vector3[] positions) : base(name) { _positions = positions; }

		public Vector3[] Positions { get => _positions; set => Set(ref _positions, value); }
		public double Radius { get => _radius; set => Set(ref _radius, value); }
		public Color Color { get => _color; set => Set(ref _color, value); }
	}

	/// <summary>A conveyor; the objects on it are its child components.</summary>
	public class Conveyor : GraphicComponent
	{
		public Conveyor(string name) : base(name) { }

		public IEnumerable<GraphicComponent> ChildInstances => Children<GraphicComponent>();
	}

	/// <summary>The start window of a conveyor (add it to the conveyor).</summary>
	public class ConveyorConnection : StationObject
	{
		double _startWindowWidth = 0.5;

		public ConveyorConnection(string name) : base(name) { Transform = new Transform(Gfx); }

		public Transform Transform { get; }
		public double StartWindowWidth { get => _startWindowWidth; set => Set(ref _startWindowWidth, value); }
	}

	public static class StationsHelper
	{
		/// <summary>The world box of the station's components (invalid when they have no geometry).</summary>
		public static BoundingBox StationBoundingBox(Station station)
		{
			BoundingBox box = BoundingBox.Empty;
			foreach (GraphicComponent c in station.GraphicComponents)
				box += c.GetBoundingBox(true);
			return box;
		}
	}
}
