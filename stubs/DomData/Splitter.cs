// Stand-in for the DomData.Controls library (cannot be had): Splitter, a bar docked beside another
// control that resizes that control when dragged. The split control is the one docked just before
// the splitter on the same side (the next control after it in the parent's z-order with the same
// Dock); SplitControlVisible shows or hides it.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DomData.Controls
{
    public class Splitter : Control
    {
        private const int MIN_SIZE = 25;
        private Control dragTarget;
        private int dragStart;
        private int dragStartSize;

        public Splitter()
        {
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Width = 4;
        }

        /// <summary>Shows or hides the control this splitter resizes.</summary>
        public bool SplitControlVisible
        {
            get
            {
                Control target = SplitControl;
                return target != null && target.Visible;
            }
            set
            {
                Control target = SplitControl;
                if (target != null)
                    target.Visible = value;
            }
        }

        private bool Vertical
        {
            get { return Dock == DockStyle.Left || Dock == DockStyle.Right; }
        }

        /// <summary>The control docked right before this one on the same side, or null.</summary>
        private Control SplitControl
        {
            get
            {
                if (Parent == null || Dock == DockStyle.None || Dock == DockStyle.Fill)
                    return null;
                Control.ControlCollection controls = Parent.Controls;
                for (int index = controls.GetChildIndex(this) + 1; index < controls.Count; index++)
                {
                    if (controls[index].Dock == Dock)
                        return controls[index];
                }
                return null;
            }
        }

        protected override void OnDockChanged(EventArgs e)
        {
            base.OnDockChanged(e);
            Cursor = Vertical ? Cursors.VSplit : Dock == DockStyle.Top || Dock == DockStyle.Bottom ? Cursors.HSplit : Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Control target = SplitControl;
            if (e.Button != MouseButtons.Left || target == null || !target.Visible)
                return;
            dragTarget = target;
            Point screen = PointToScreen(e.Location);
            dragStart = Vertical ? screen.X : screen.Y;
            dragStartSize = Vertical ? target.Width : target.Height;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragTarget == null || Parent == null)
                return;
            Point screen = PointToScreen(e.Location);
            int delta = (Vertical ? screen.X : screen.Y) - dragStart;
            if (Dock == DockStyle.Right || Dock == DockStyle.Bottom)
                delta = -delta;
            // The split control may grow until the controls beyond the splitter keep MIN_SIZE.
            int room = Vertical
                ? Parent.DisplayRectangle.Right - dragTarget.Left - Width
                : Parent.DisplayRectangle.Bottom - dragTarget.Top - Height;
            if (Dock == DockStyle.Right)
                room = dragTarget.Right - Parent.DisplayRectangle.Left - Width;
            else if (Dock == DockStyle.Bottom)
                room = dragTarget.Bottom - Parent.DisplayRectangle.Top - Height;
            int size = Math.Max(MIN_SIZE, Math.Min(dragStartSize + delta, room - MIN_SIZE));
            if (Vertical)
                dragTarget.Width = size;
            else
                dragTarget.Height = size;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragTarget = null;
            Capture = false;
            base.OnMouseUp(e);
        }
    }
}
