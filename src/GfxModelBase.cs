/*
 * Holds a graphics model's root object and an interlocked reference count on top of a render list.
 * Dispose clears the root reference after the base disposal; Release returns the new count so
 * callers can spot zero.
 */
using System.Threading;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio.Environment;
using System.Drawing;

namespace RobotStudio.Services.Graphics
{
	internal abstract class GfxModelBase : GfxRenderList, IApiGfxModel
	{
		private int _refCount;
		private object _rootObject;

		public object RootObject
		{
			get { return _rootObject; }
		}

		public abstract void Update(bool force);

		internal GfxModelBase(object rootObject, bool primary) : base(primary)
		{
			_rootObject = rootObject;
		}

		public override void Dispose()
		{
			base.Dispose();
			_rootObject = null;
		}

		internal void AddRef()
		{
			Interlocked.Increment(ref _refCount);
		}

		internal int Release()
		{
			return Interlocked.Decrement(ref _refCount);
		}
	}
}
