using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Keeps the display shapes of station objects current: objects whose shape depends on a
	/// changed property are queued from GfxEvents and rebuilt on the next UpdateGraphics, before
	/// the models pick up the new shapes.
	/// </summary>
	internal static class GfxUpdater
	{
		private static readonly object _lock = new object();
		private static HashSet<IGfxObject> _updateShapes = new HashSet<IGfxObject>();
		/// <summary>
		/// For each object, the objects whose shape is built from it (paths from their targets,
		/// work objects and the spatial parents of those).
		/// </summary>
		private static readonly Dictionary<IGfxObject, HashSet<IGfxObject>> _dependents = new Dictionary<IGfxObject, HashSet<IGfxObject>>();

		/// <summary>
		/// Set by models that changed what they render; read and cleared by UpdateGraphics.
		/// </summary>
		public static bool NeedRedraw { get; set; }

		/// <summary>
		/// Set by station models when something was rebuilt or moved, so collisions may have
		/// changed; left for the collision checking to read.
		/// </summary>
		public static bool NeedCheckCollisions { get; set; }

		public static void Initialize()
		{
			GfxEvents.GfxEvent += GfxEvents_GfxEvent;
		}

		public static void Shutdown()
		{
			GfxEvents.GfxEvent -= GfxEvents_GfxEvent;
			lock (_lock)
			{
				_updateShapes.Clear();
				_dependents.Clear();
			}
		}

		/// <summary>
		/// Builds the display shape of every object under root, in the order the station model
		/// traverses them, so that the model's first (full) update finds every shape in place.
		/// </summary>
		public static void InitialUpdate(IGfxObject root, GfxStationModel model)
		{
			var objects = new List<IGfxObject>();
			CollectTree(root, objects);
			RebuildShapes(objects);
		}

		/// <summary>
		/// Records that the shape of dependent is built from dependency, so it is rebuilt when
		/// dependency changes. Called while dependent's shape is built.
		/// </summary>
		public static void AddDependency(IGfxObject dependent, IGfxObject dependency)
		{
			if (dependency == null || dependency == dependent)
				return;
			lock (_lock)
			{
				HashSet<IGfxObject> set;
				if (!_dependents.TryGetValue(dependency, out set))
					_dependents[dependency] = set = new HashSet<IGfxObject>();
				set.Add(dependent);
			}
		}

		/// <summary>
		/// Rebuilds the queued shapes, then updates each model (force = full rebuild). changes is
		/// true when a model changed what it renders.
		/// </summary>
		public static void UpdateGraphics(IEnumerable<IApiGfxModel> models, bool force, out bool changes)
		{
			NeedRedraw = false;
			List<IGfxObject> queued;
			lock (_lock)
			{
				queued = _updateShapes.ToList();
				_updateShapes = new HashSet<IGfxObject>();
			}
			if (queued.Count > 0)
				RebuildShapes(queued);

			foreach (IApiGfxModel model in models.ToList())
				model.Update(force);

			changes = NeedRedraw;
		}

		/// <summary>
		/// Dependencies of the rebuilt objects are dropped first; building their shapes records
		/// the current ones again.
		/// </summary>
		private static void RebuildShapes(List<IGfxObject> objects)
		{
			lock (_lock)
			{
				foreach (HashSet<IGfxObject> set in _dependents.Values)
					set.ExceptWith(objects);
			}
			GfxShapeUpdater.UpdateShapes(objects);
		}

		private static void CollectTree(IGfxObject obj, List<IGfxObject> objects)
		{
			objects.Add(obj);
			foreach (IGfxObject child in obj.Gfx.GetGfxChildren())
			{
				// Attached children are reached through their owner's attachments.
				if (!child.Gfx.IsAttached())
					CollectTree(child, objects);
			}
			foreach (IGfxObject attachment in obj.Gfx.GetGfxAttachments())
				CollectTree(attachment, objects);
		}

		/// <summary>
		/// Which changes rebuild what (the objects built from the changed one are always queued
		/// too):
		/// - an added object: it and everything under it, none of which has a shape yet;
		/// - a changed structure, property value, attribute or enabled state: the object itself
		///   (a path's instructions, frame sizes, names, colours, cable positions, ...);
		/// - a transform: only the objects built from it (paths through their targets, work
		///   objects and their parents), and a target itself, whose reference frame is drawn
		///   relative to its own placement;
		/// - a removed object: only the objects built from it.
		/// Shape changes are the result of a rebuild and queue nothing.
		/// </summary>
		private static void GfxEvents_GfxEvent(IGfxObject obj, GfxChange change, object oldValue)
		{
			var queue = new List<IGfxObject>();
			switch (change)
			{
				case GfxChange.ChildAdded:
					CollectTree(obj, queue);
					break;
				case GfxChange.StructureChanged:
				case GfxChange.PropertyValue:
				case GfxChange.AttributesChanged:
				case GfxChange.Enabled:
					queue.Add(obj);
					break;
				case GfxChange.TransformChanged: // also named Transform
				case GfxChange.SpatialMatrixChanged:
					if (obj is RsTarget)
						queue.Add(obj);
					break;
				case GfxChange.ChildRemoved:
					break;
				default:
					return;
			}
			lock (_lock)
			{
				_updateShapes.UnionWith(queue);
				HashSet<IGfxObject> dependents;
				if (_dependents.TryGetValue(obj, out dependents))
					_updateShapes.UnionWith(dependents);
			}
		}
	}
}
