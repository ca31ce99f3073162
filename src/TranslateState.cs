using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// This input mode pans the graphic view.
    /// </summary>
    /// <seealso cref="RobotStudio.API.Internal.GfxViewState" />
    /// <seealso cref="System.IDisposable" />
    internal class TranslateState : GfxViewState, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TranslateState"/> class.
        /// </summary>
        public TranslateState()
        {
            // Pan uses Ctrl with the left button or Ctrl with the arrows. These differ from the
            // rotate filters only by the Ctrl modifier.
            KeyStates.Add(new KeyState(MouseButtons.Left, Keys.Control));
            KeyStates.Add(new KeyState(MouseButtons.None, Keys.Control, Keys.Left, Keys.Right, Keys.Up, Keys.Down));

            Cursor = Win32.LoadCursor("Translate.cur");
        }

        /// <summary>
        /// Called when the position of the mouse pointer changes while in this mode.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        public override void UpdateState(IApiGfxView view, Point mousePos)
        {
            // The mouse delta is applied incrementally. Without updating OldPos, each event would
            // re-apply the whole drag since entry.
            view.Pan(mousePos.X - OldPos.X, mousePos.Y - OldPos.Y, 0);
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
            // Key panning uses the same sign convention as key rotation: Left and Up negative,
            // Right and Down positive.
            double delta = CalcNavAmount(elapsed, total);

            double dX = 0;
            double dY = 0;
            if (keys.Contains(Keys.Left))
                dX += -delta;
            if (keys.Contains(Keys.Right))
                dX += delta;
            if (keys.Contains(Keys.Up))
                dY += -delta;
            if (keys.Contains(Keys.Down))
                dY += delta;

            view.Pan(dX, dY, 0);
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
