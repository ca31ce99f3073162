// Stand-in for the Windows 7 multitouch library's manipulation processor. It computes the deltas
// from the contacts it is given: after each ProcessMove (and the move implied by ProcessUp) it
// raises ManipulationDelta with Location = centroid of the contacts, TranslationDelta = movement
// of the centroid since the previous event (enabled axes only) and ExpansionDelta = change of the
// mean distance of the contacts from their centroid (Scale enabled, two or more contacts). A
// contact going down or up starts a new reference, so the centroid jump it causes is no delta.
// It is fed by the project's touch handlers (see Touch.cs) or by calling ProcessDown/Move/Up.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Windows7.Multitouch.Manipulation
{
	[Flags]
	public enum ProcessorManipulations
	{
		TranslateX = 1,
		TranslateY = 2,
		Scale = 4,
	}

	public class ManipulationDeltaEventArgs : EventArgs
	{
		public ManipulationDeltaEventArgs(PointF location, SizeF translationDelta, float expansionDelta)
		{
			Location = location;
			TranslationDelta = translationDelta;
			ExpansionDelta = expansionDelta;
		}

		public PointF Location { get; }
		public SizeF TranslationDelta { get; }
		public float ExpansionDelta { get; }
	}

	public class ManipulationProcessor : IDisposable
	{
		private readonly ProcessorManipulations _manipulations;
		private readonly Dictionary<uint, PointF> _contacts = new Dictionary<uint, PointF>();
		private PointF _centroid;
		private float _spread;

		public ManipulationProcessor(ProcessorManipulations manipulations)
		{
			_manipulations = manipulations;
		}

		public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

		public void ProcessDown(uint id, PointF location)
		{
			_contacts[id] = location;
			Measure(out _centroid, out _spread);
		}

		public void ProcessMove(uint id, PointF location)
		{
			if (!_contacts.ContainsKey(id))
				return;
			_contacts[id] = location;
			Measure(out var centroid, out var spread);
			var translation = new SizeF(
				(_manipulations & ProcessorManipulations.TranslateX) != 0 ? centroid.X - _centroid.X : 0,
				(_manipulations & ProcessorManipulations.TranslateY) != 0 ? centroid.Y - _centroid.Y : 0);
			float expansion = (_manipulations & ProcessorManipulations.Scale) != 0 && _contacts.Count >= 2 ? spread - _spread : 0;
			_centroid = centroid;
			_spread = spread;
			ManipulationDelta?.Invoke(this, new ManipulationDeltaEventArgs(centroid, translation, expansion));
		}

		public void ProcessUp(uint id, PointF location)
		{
			ProcessMove(id, location);
			if (_contacts.Remove(id))
				Measure(out _centroid, out _spread);
		}

		public void Dispose()
		{
			_contacts.Clear();
			ManipulationDelta = null;
		}

		private void Measure(out PointF centroid, out float spread)
		{
			centroid = PointF.Empty;
			spread = 0;
			if (_contacts.Count == 0)
				return;
			centroid = new PointF(_contacts.Values.Average(p => p.X), _contacts.Values.Average(p => p.Y));
			var c = centroid;
			spread = (float)_contacts.Values.Average(p => Math.Sqrt((p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y)));
		}
	}
}
