using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
    /// <summary>
    /// This input mode zooms the graphic view to a rectangle.
    /// </summary>
    /// <seealso cref="RobotStudio.API.Internal.GfxViewState" />
    /// <seealso cref="System.IDisposable" />
    internal class ZoomRectState : GfxViewState, IDisposable
    {
        /// <summary>
        /// The current rubberband in client coordinates. It is always normalised to a non-negative
        /// width and height.
        /// </summary>
        Rectangle _rect;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZoomRectState"/> class.
        /// </summary>
        public ZoomRectState()
        {
            KeyStates.Add(new KeyState(MouseButtons.Right, Keys.Shift));

            Cursor = Win32.LoadCursor("ZoomIn.cur");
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
            // The rectangle starts with zero size at the press point. If the mouse never moves,
            // the zero-size rectangle is what ZoomRect receives on exit.
            _rect = new Rectangle(mousePos.X, mousePos.Y, 0, 0);
        }

        /// <summary>
        /// Called when the position of the mouse pointer changes while in this mode.
        /// </summary>
        /// <param name="view">The current graphic view.</param>
        /// <param name="mousePos">The location of the mouse when the state was entered. (In client
        /// coordinates of the graphic view.)</param>
        public override void UpdateState(IApiGfxView view, Point mousePos)
        {
            // OldPos is not reassigned here, so every update measures from the same corner where
            // the drag started.
            int x = mousePos.X;
            int y = mousePos.Y;
            // The rubberband is forced to the view's aspect ratio so the zoomed region fills the
            // view without distortion.
            float targetAspect = (float)view.Control.Width / view.Control.Height;
            // With zero vertical drag this is Infinity, or NaN if the horizontal drag is also
            // zero. NaN fails both comparisons, so the point is left unchanged.
            float rubberAspect = (float)System.Math.Abs(x - OldPos.X) / System.Math.Abs(y - OldPos.Y);
            // Example: in an 800x400 view the aspect is 2. A 100x100 drag has aspect 1, which is
            // below 2, so the second branch widens the box to 200x100.
            if (rubberAspect > targetAspect)
            {
                int newHeight = (int)System.Math.Abs((x - OldPos.X) / targetAspect);
                // The sign is restored so the box grows toward the side the mouse is on.
                if (y < OldPos.Y)
                    newHeight = -newHeight;
                y = OldPos.Y + newHeight;
            }
            if (rubberAspect < targetAspect)
            {
                int newWidth = (int)System.Math.Abs((y - OldPos.Y) * targetAspect);
                if (x < OldPos.X)
                    newWidth = -newWidth;
                x = OldPos.X + newWidth;
            }
            // The box is rebuilt from min and max so it stays valid when the drag goes left or up
            // from the anchor.
            _rect.X = System.Math.Min(OldPos.X, x);
            _rect.Width = System.Math.Max(OldPos.X, x) - _rect.X;
            _rect.Y = System.Math.Min(OldPos.Y, y);
            _rect.Height = System.Math.Max(OldPos.Y, y) - _rect.Y;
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
			((GraphicView)view).ZoomRect(_rect.Left, _rect.Top, _rect.Right, _rect.Bottom, 0.2);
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
