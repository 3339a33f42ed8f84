using System.Drawing;
using System.Windows.Forms;

namespace AutoUpdateHelper
{
    /// <summary>
    /// Moves a borderless form while the left button is held on a control wired to
    /// ctrl_MouseDown. It follows the control's own mouse events, so it needs no user32.dll.
    /// </summary>
    static class FormDrag
    {
        // The pointer's offset from the form's corner, taken when the button goes down.
        private static Point offset;

        internal static void ctrl_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            var ctrl = (Control)sender;
            Form form = ctrl.FindForm();
            offset = new Point(form.Left - Control.MousePosition.X, form.Top - Control.MousePosition.Y);
            // The control holds the mouse capture while the button is down, so its own
            // MouseMove keeps coming even when the pointer leaves it.
            ctrl.MouseMove += ctrl_MouseMove;
            ctrl.MouseUp += ctrl_MouseUp;
        }

        private static void ctrl_MouseMove(object sender, MouseEventArgs e)
        {
            Point pointer = Control.MousePosition;
            ((Control)sender).FindForm().Location = new Point(pointer.X + offset.X, pointer.Y + offset.Y);
        }

        private static void ctrl_MouseUp(object sender, MouseEventArgs e)
        {
            var ctrl = (Control)sender;
            ctrl.MouseMove -= ctrl_MouseMove;
            ctrl.MouseUp -= ctrl_MouseUp;
        }
    }
}
