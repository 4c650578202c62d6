/*
 * Drags a borderless form with the left mouse button: the press records the cursor's point inside
 * the form, and each move shifts the form by how far the cursor has moved from that point.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// A form that the left mouse button drags, for windows without a title bar.
    /// </summary>
    public class DraggableForm : Form
    {
        private bool _dragging = false;
        private Point _dragStart;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { _dragging = true; _dragStart = e.Location; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Pressing at (10,5) and moving to (13,5) moves the form 3 pixels right, which puts
            // the cursor back at (10,5) in the form.
            if (_dragging) Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }
    }
}
