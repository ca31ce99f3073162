using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Windows7.Multitouch.Manipulation;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// This input mode rotates the graphic view.
    /// </summary>
    /// <seealso cref="RobotStudio.API.Internal.GfxViewState" />
    /// <seealso cref="System.IDisposable" />
    internal class RotateState : GfxViewState, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RotateState"/> class.
        /// </summary>
        public RotateState()
        {
            // Rotation is reached by Middle+Left, by Right+Middle, by Ctrl+Shift with Left, or by
            // the bare arrow keys. Ctrl with the arrows belongs to the pan mode instead.
            KeyStates.Add(new KeyState(MouseButtons.Middle | MouseButtons.Left));
            KeyStates.Add(new KeyState(MouseButtons.Right | MouseButtons.Middle));
            KeyStates.Add(new KeyState(MouseButtons.Left, Keys.Control | Keys.Shift));
            KeyStates.Add(new KeyState(MouseButtons.None, Keys.None, Keys.Left, Keys.Right, Keys.Up, Keys.Down));

            Cursor = Win32.LoadCursor("Rotate.cur");
        }

        /// <summary>
        /// Called when the position of the mouse pointer changes while in this mode.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        public override void UpdateState(IApiGfxView view, Point mousePos)
        {
            // The horizontal and vertical mouse deltas become the two rotation inputs. OldPos is
            // advanced so each event applies only the new motion.
            view.Rotate(mousePos.X - OldPos.X, mousePos.Y - OldPos.Y, 0);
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
            // Opposite arrow keys cancel each other. Left and Right together give dX = 0.
            double delta = CalcNavAmount(elapsed, total);

            double dX = 0;
            double dY = 0;
            if (keys.Contains(Keys.Left))
                dX += -delta;
            if (keys.Contains(Keys.Right))
                dX += delta;
            // Up gives a negative dY, matching a mouse moving toward the top of the client area,
            // where Y decreases.
            if (keys.Contains(Keys.Up))
                dY += -delta;
            if (keys.Contains(Keys.Down))
                dY += delta;

            view.Rotate(dX, dY, 0);
        }

        /// <summary>
        /// Performs the opposite of what the class constructor does.
        /// </summary>
        public void Dispose()
        {
            Cursor.Dispose();
        }
    }
}
