// Stand-in for the host program's API: the graphics side of ABB.Robotics.RobotStudio.Stations
// (IGfxObject, GfxData, GfxEvents, render states, Material and the enums the graphics service
// reads), plus StationObject, the shared base of the stand-in station objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using ABB.Robotics.Math;
using RobotStudio.API.Internal;

namespace ABB.Robotics.RobotStudio.Stations
{
	public interface IGfxObject
	{
		GfxData Gfx { get; }
	}

	/// <summary>Transform and TransformChanged are one change under two names.</summary>
	public enum GfxChange
	{
		PropertyValue, ChildAdded, ChildRemoved, Enabled, Transform, TransformChanged = Transform,
		StructureChanged, ShapeIdChanged, AttributesChanged, SpatialMatrixChanged, ShapeChanged,
		BoundingBoxChanged, RenderFlagsChanged, RenderStateChanged, AttachmentsChanged, GfxShapeStates,
	}

	public delegate void GfxEventHandler(IGfxObject obj, GfxChange change, object oldValue);

	/// <summary>Raised (synchronously, on the thread that made the change) by the station objects.</summary>
	public static class GfxEvents
	{
		public static event GfxEventHandler GfxEvent;

		public static void NotifyChange(IGfxObject obj, GfxChange change, object oldValue)
		{
			GfxEvent?.Invoke(obj, change, oldValue);
		}
	}

	[Flags]
	public enum GfxRenderFlags { None = 0, HiddenInGraphics = 1, FrontFacingTriangles = 2 }

	public enum GfxShapeType { None, StationPart }

	public enum GfxRenderStateUsage { Hide, Outline, Effect, HighlightAndOutline, Selection, Context, Wire, Custom }

	/// <summary>How an object is drawn in one view (ViewId -1: all views); Custom carries a clip plane.</summary>
	public class GfxRenderState
	{
		public GfxRenderStateUsage Usage { get; set; }
		public int ViewId { get; set; } = -1;
		public Material Material { get; set; }
		public Plane Plane { get; set; }
	}

	/// <summary>
	/// The graphics data of a station object. Matrix is relative to the object's parent, or to the
	/// object it is attached to. Objects made without a spatial matrix (containers) push no transform:
	/// their matrix folds into the SpatialMatrix of the spatial objects below them.
	/// </summary>
	public class GfxData
	{
		static int _lastId;
		readonly IGfxObject _owner;
		readonly bool _spatial;
		readonly List<IGfxObject> _children = new List<IGfxObject>();
		readonly List<IGfxObject> _attachments = new List<IGfxObject>();
		Matrix4 _matrix = Matrix4.Identity;
		IGfxShape _shape;
		GfxRenderFlags _renderFlags;
		GfxRenderState[] _renderStates;
		internal GfxData _parent, _attachedTo;
		internal IGfxObject _shapeObject;

		public GfxData(IGfxObject owner, bool spatial = true, GfxShapeType shapeType = GfxShapeType.None)
		{
			_owner = owner;
			_spatial = spatial;
			ShapeType = shapeType;
		}

		public int GfxId { get; } = Interlocked.Increment(ref _lastId);
		public GfxShapeType ShapeType { get; }

		/// <summary>The data whose space Matrix is in: the attachment owner, else the parent.</summary>
		GfxData Up => _attachedTo ?? _parent;

		public Matrix4 Matrix
		{
			get { return _matrix; }
			set
			{
				Matrix4 old = _matrix;
				_matrix = value;
				(_owner as StationObject)?.OnMatrixChanged();
				GfxEvents.NotifyChange(_owner, GfxChange.TransformChanged, old);
				if (!_spatial)
					NotifySpatialBelow();
			}
		}

		void NotifySpatialBelow()
		{
			foreach (IGfxObject obj in GetGfxChildren())
				if (!obj.Gfx.IsAttached())
					if (obj.Gfx._spatial) GfxEvents.NotifyChange(obj, GfxChange.SpatialMatrixChanged, null);
					else obj.Gfx.NotifySpatialBelow();
		}

		public Matrix4 GlobalMatrix => Up == null ? _matrix : Up.GlobalMatrix * _matrix;

		/// <summary>The matrix relative to SpatialParent; null for objects without a spatial matrix.</summary>
		public Matrix4? SpatialMatrix
		{
			get
			{
				if (!_spatial) return null;
				Matrix4 m = _matrix;
				for (GfxData p = Up; p != null && !p._spatial; p = p.Up)
					m = p._matrix * m;
				return m;
			}
		}

		public IGfxObject SpatialParent
		{
			get
			{
				for (GfxData p = Up; p != null; p = p.Up)
					if (p._spatial) return p._owner;
				return null;
			}
		}

		public bool IsAttached() => _attachedTo != null;

		public IGfxShape Shape
		{
			get { return _shape; }
			set
			{
				IGfxShape old = _shape;
				_shape = value;
				GfxEvents.NotifyChange(_owner, GfxChange.ShapeChanged, old);
			}
		}

		public GfxRenderFlags RenderFlags
		{
			get { return _renderFlags; }
			set
			{
				GfxRenderFlags old = _renderFlags;
				_renderFlags = value;
				GfxEvents.NotifyChange(_owner, GfxChange.RenderFlagsChanged, old);
			}
		}

		/// <summary>Null when the object has none.</summary>
		public IEnumerable<GfxRenderState> GetRenderStates() => _renderStates;

		/// <summary>Replaces the render states (none or null clears them).</summary>
		public void SetRenderStates(params GfxRenderState[] states)
		{
			object old = _renderStates;
			_renderStates = states != null && states.Length > 0 ? states : null;
			GfxEvents.NotifyChange(_owner, GfxChange.RenderStateChanged, old);
		}

		/// <summary>The object holding the shape this one is part of (a body's part), or null.</summary>
		public IGfxObject GetShapeObject() => _shapeObject;

		public IEnumerable<IGfxObject> GetGfxChildren() { lock (_children) return _children.ToArray(); }
		public IEnumerable<IGfxObject> GetGfxAttachments() { lock (_attachments) return _attachments.ToArray(); }

		internal void AddChild(IGfxObject child, bool attachment)
		{
			var list = attachment ? _attachments : _children;
			lock (list) list.Add(child);
		}

		internal GfxData Root => _parent == null ? this : _parent.Root;
		internal IGfxObject Owner => _owner;
	}

	/// <summary>
	/// Base of the stand-in station objects: a project object with graphics data. Setting a property
	/// raises GfxEvents (PropertyValue unless noted); Add/Attach build the tree.
	/// </summary>
	public abstract class StationObject : ProjectObject, IGfxObject
	{
		protected StationObject(string name, bool spatial = true, GfxShapeType shapeType = GfxShapeType.None)
		{
			Gfx = new GfxData(this, spatial, shapeType);
			base.Name = name;
		}

		public GfxData Gfx { get; }

		public override bool TagHidden
		{
			get { return base.TagHidden; }
			set { base.TagHidden = value; Notify(GfxChange.RenderFlagsChanged, Gfx.RenderFlags); }
		}

		/// <summary>Adds a child (ChildAdded on the child, StructureChanged on this) and returns it.</summary>
		public T Add<T>(T child) where T : StationObject
		{
			child.Parent = this;
			child.Gfx._parent = Gfx;
			Gfx.AddChild(child, false);
			GfxEvents.NotifyChange(child, GfxChange.ChildAdded, this);
			Notify(GfxChange.StructureChanged, null);
			return child;
		}

		/// <summary>
		/// Attaches an object of the same tree to this one: its Matrix is then relative to this
		/// object. AttachmentsChanged is raised on this object and on the root of the tree.
		/// </summary>
		public void Attach(StationObject obj)
		{
			obj.Gfx._attachedTo = Gfx;
			Gfx.AddChild(obj, true);
			NotifyAttachments();
		}

		void NotifyAttachments()
		{
			Notify(GfxChange.AttachmentsChanged, null);
			if (Gfx.Root != Gfx)
				GfxEvents.NotifyChange(Gfx.Root.Owner, GfxChange.AttachmentsChanged, null);
		}

		internal virtual void OnMatrixChanged() { }

		internal IEnumerable<T> Children<T>()
		{
			foreach (IGfxObject obj in Gfx.GetGfxChildren())
				if (obj is T t) yield return t;
		}

		protected void Set<T>(ref T field, T value, GfxChange change = GfxChange.PropertyValue)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			T old = field;
			field = value;
			Notify(change, old);
		}

		protected void Notify(GfxChange change, object oldValue) => GfxEvents.NotifyChange(this, change, oldValue);
	}

	/// <summary>A matrix of an object (its graphics data) or a frame of its own (then changes call back).</summary>
	public class Transform
	{
		readonly GfxData _gfx;
		readonly Action _changed;
		Matrix4 _matrix = Matrix4.Identity;

		public Transform(GfxData gfx) { _gfx = gfx; }
		public Transform(Action changed) { _changed = changed; }

		public Matrix4 Matrix
		{
			get { return _gfx?.Matrix ?? _matrix; }
			set
			{
				if (_gfx != null) { _gfx.Matrix = value; return; }
				_matrix = value;
				_changed?.Invoke();
			}
		}

		public Matrix4 GlobalMatrix => _gfx?.GlobalMatrix ?? _matrix;
	}

	public class Material
	{
		/// <summary>A plain material of one colour (ambient and diffuse), alpha included.</summary>
		public Material(Color color) : this(color, color, Color.FromArgb(64, 64, 64), Color.Black, 20) { }

		public Material(Color ambient, Color diffuse, Color specular, Color emissive, int shininess)
		{
			Ambient = ambient;
			Diffuse = diffuse;
			Specular = specular;
			Emissive = emissive;
			Shininess = shininess;
		}

		public Color Ambient { get; }
		public Color Diffuse { get; }
		public Color Specular { get; }
		public Color Emissive { get; }
		public int Shininess { get; }
		public BlendMode BlendMode { get; set; }
		public float TextureLuminosity { get; set; } = 1f;
		public GfxTexture BaseTexture { get; set; }
		public GfxTexture NormalMap { get; set; }
		public GfxTexture EnvironmentMap { get; set; }
		/// <summary>Size (metres) one texture repeat covers; empty: the texture's own coordinates.</summary>
		public SizeF TextureSize { get; set; }
	}

	public enum BlendMode { }

	[Flags]
	public enum MeshFlags { None = 0, UseMaterial = 1 }

	public enum TextureType { Regular = 0, RectangleMapping = 1 }

	public enum GraphicProjection { Perspective = 0, Parallel = 1 }

	[Flags]
	public enum ScreenshotOptions
	{
		None = 0, NoAntiAliasing = 1, NoCaptions = 2, NoCoordinateSystem = 4, NoWorkObject = 8,
		SimpleLighting = 0x10, AdvancedLighting = 0x20, DefaultLighting = 0x40, NoShadows = 0x80,
		ColorKeying = 0x100, NoMarkup = 0x200, NoDecorations = 0x400, TransparentBackground = 0x800,
		HighResolution = 0x1000,
	}

	public enum IntersectionType { None = 0, Partial = 1, Inside = 2 }

	public enum CollisionType { None = 0, NearMiss = 1, Collision = 2 }

	/// <summary>None: a light in view space.</summary>
	public enum LightType { None = 0, Dynamic = 1, Directional = 2, Spot = 3, Ambient = 4 }

	/// <summary>
	/// A body of a geometry shape: its entity handle and those of its faces, with the current gfx id
	/// of each and the persistent ids stored when a shape is saved.
	/// </summary>
	public class BodyDefinition
	{
		readonly Dictionary<IntPtr, int> _gfxIds;
		readonly Dictionary<IntPtr, int> _persistentIds = new Dictionary<IntPtr, int>();

		public BodyDefinition(IntPtr acisEntity, IDictionary<IntPtr, int> entityGfxIds)
		{
			AcisEntity = acisEntity;
			_gfxIds = new Dictionary<IntPtr, int>(entityGfxIds);
		}

		public IntPtr AcisEntity { get; }
		public IEnumerable<IntPtr> EnumGfxEntitites() => _gfxIds.Keys;
		public int GetEntityGfxId(IntPtr entity) => _gfxIds.TryGetValue(entity, out int id) ? id : -1;
		public int GetPersistentGfxId(IntPtr entity) => _persistentIds.TryGetValue(entity, out int id) ? id : -1;
		public void SetPersistentGfxId(IntPtr entity, int id) => _persistentIds[entity] = id;
	}
}
