using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.Math;
using RobotStudio.API;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// This input mode perform a frustum pick when finished.
    /// </summary>
    /// <seealso cref="RobotStudio.API.Internal.GfxViewState" />
    internal class PickRectState : GfxViewState
    {
        /// <summary>
        /// The selection rectangle in client coordinates, normalised to a non-negative size.
        /// </summary>
        Rectangle _rect;
        /// <summary>
        /// The keys are captured at entry, so the modifiers held when the drag began apply to the
        /// pick, even if they change later.
        /// </summary>
        Keys[] _keys;

        /// <summary>
        /// Initializes a new instance of the <see cref="PickRectState"/> class.
        /// </summary>
        public PickRectState()
        {
            KeyStates.Add(new KeyState(MouseButtons.Left, Keys.Shift));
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
            _rect = new Rectangle(mousePos.X, mousePos.Y, 0, 0);
            // ToArray copies the sequence so later changes to the caller's collection do not
            // affect the pick.
            _keys = keys.ToArray();
        }

        /// <summary>
        /// Called when the position of the mouse pointer changes while in this mode.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        public override void UpdateState(IApiGfxView view, Point mousePos)
        {
            // OldPos stays at the press point, so the rectangle always spans from the anchor to
            // the current mouse position.
            _rect.X = System.Math.Min(OldPos.X, mousePos.X);
            _rect.Y = System.Math.Min(OldPos.Y, mousePos.Y);
            _rect.Width = System.Math.Max(OldPos.X, mousePos.X) - _rect.X;
            _rect.Height = System.Math.Max(OldPos.Y, mousePos.Y) - _rect.Y;
			((GraphicView)view).SetRubberband(_rect);
        }

        /// <summary>
        /// Called when the the input mode is exited.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        public override void ExitState(IApiGfxView view, Point mousePos)
        {
			((GraphicView)view).SetRubberband(Rectangle.Empty);

            // A drag under 4 pixels in both directions counts as a click at its centre. A long
            // thin rectangle, such as 2x100, still goes to the rectangle pick.
            if (_rect.Width < 4 && _rect.Height < 4)
            {
				((GraphicView)view).FireMouseDown(new MouseEventArgs(MouseButtons.Left, 1, _rect.X + _rect.Width / 2, _rect.Y + _rect.Height / 2, 0));
            }
            else
            {
                ((GraphicView)view).OnMouseRectangle(_rect, _keys);
            }
        }
    }
}
