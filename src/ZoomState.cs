using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// This input mode zooms in the graphic view.
    /// </summary>
    /// <seealso cref="RobotStudio.API.Internal.GfxViewState" />
    /// <seealso cref="System.IDisposable" />
    internal class ZoomState : GfxViewState, IDisposable
    {
        /// <summary>
        /// Cursors loaded in the constructor and released in Dispose: the neutral cursor plus one
        /// each for zoom in and zoom out.
        /// </summary>
        Cursor _zoom;
        Cursor _zoomIn;
        Cursor _zoomOut;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoomState"/> class.
        /// </summary>
        public ZoomState()
        {
            // Zoom is reached by the middle button, by Ctrl with the right button, or by holding
            // PageUp or PageDown with no mouse button.
            KeyStates.Add(new KeyState(MouseButtons.Middle));
            KeyStates.Add(new KeyState(MouseButtons.Right, Keys.Control));
            KeyStates.Add(new KeyState(MouseButtons.None, Keys.None, Keys.PageUp, Keys.PageDown));

            _zoom = Win32.LoadCursor("Zoom.cur");
            _zoomIn = Win32.LoadCursor("ZoomIn.cur");
            _zoomOut = Win32.LoadCursor("ZoomOut.cur");
        }

        /// <summary>
        /// Called when the input mode is entered.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        /// <param name="keys">The currently pressed keys.</param>
        public override void EnterState(IApiGfxView view, Point mousePos, IEnumerable<Keys> keys)
        {
            base.EnterState(view, mousePos, keys);
            Cursor = _zoom;
        }

        /// <summary>
        /// Called when the position of the mouse pointer changes while in this mode.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        public override void UpdateState(IApiGfxView view, Point mousePos)
        {
            // Only horizontal mouse motion zooms, and vertical motion is ignored. When dX is 0 the
            // cursor keeps its last direction.
            int dX = mousePos.X - OldPos.X;
            if (dX > 0)
                Cursor = _zoomIn;
            else if (dX < 0)
                Cursor = _zoomOut;

            // OldPos is advanced after each move, so every call zooms by the step since the
            // previous event rather than since entry.
            view.Zoom(dX, 0);
            OldPos = mousePos;
        }

        /// <summary>
        /// Called if no mouse messages is sent to the graphic view but a mouse button/key filter matches this
        /// input mode currently pressed.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="keys">The currently pressed keys.</param>
        /// <param name="elapsed">The time elapsed for this key event.</param>
        /// <param name="total">The time elapsed since this key filter was first triggered.</param>
        public override void UpdateState(IApiGfxView view, List<Keys> keys, double elapsed, double total)
        {
            // If PageUp and PageDown are both held, the two zooms cancel out and the cursor ends
            // as zoom-out, because that branch runs last.
            double delta = CalcNavAmount(elapsed, total);

            if (keys.Contains(Keys.PageUp))
            {
                view.Zoom(delta, 0);
                Cursor = _zoomIn;
            }

            if (keys.Contains(Keys.PageDown))
            {
                view.Zoom(-delta, 0);
                Cursor = _zoomOut;
            }
        }

        /// <summary>
        /// Performs the opposite of what the class constructor does.
        /// </summary>
        public void Dispose()
        {
            // All three cursors are disposed here, so the state must not be used after Dispose.
            _zoom.Dispose();
            _zoomIn.Dispose();
            _zoomOut.Dispose();
        }
    }
}
