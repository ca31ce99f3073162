// Stand-in for the Windows 7 multitouch library's Windows Forms touch handler (TouchHandler,
// TouchEventArgs, Factory.CreateHandler). No touch hardware reaches it: a try feeds touches by
// taking the handler of a control, Factory.GetHandler(control), and calling
// RaiseTouchDown / RaiseTouchMove / RaiseTouchUp(int id, Point location) on it (client
// coordinates); the events are raised synchronously on the calling thread.
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Windows7.Multitouch
{
	public class TouchEventArgs : EventArgs
	{
		public TouchEventArgs(int id, Point location) { Id = id; Location = location; }
		public int Id { get; }
		public Point Location { get; }
	}
}

namespace Windows7.Multitouch.WinForms
{
	public class TouchHandler
	{
		public event EventHandler<TouchEventArgs> TouchDown, TouchUp, TouchMove;

		public void RaiseTouchDown(int id, Point location) => TouchDown?.Invoke(this, new TouchEventArgs(id, location));
		public void RaiseTouchUp(int id, Point location) => TouchUp?.Invoke(this, new TouchEventArgs(id, location));
		public void RaiseTouchMove(int id, Point location) => TouchMove?.Invoke(this, new TouchEventArgs(id, location));
	}

	public static class Factory
	{
		private static readonly ConditionalWeakTable<Control, TouchHandler> _handlers = new ConditionalWeakTable<Control, TouchHandler>();

		public static T CreateHandler<T>(Control control) where T : TouchHandler, new()
		{
			var handler = new T();
			lock (_handlers)
			{
				_handlers.Remove(control);
				_handlers.Add(control, handler);
			}
			return handler;
		}

		/// <summary>The handler last created for the control, or null.</summary>
		public static TouchHandler GetHandler(Control control)
		{
			lock (_handlers)
				return _handlers.TryGetValue(control, out var handler) ? handler : null;
		}
	}
}
