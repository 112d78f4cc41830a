// Stand-in for the DomData.Controls library (cannot be had): PromptTextBox, a TextBox that shows a
// grey PromptText while it is empty; without PromptAlways the prompt is hidden while the box has
// the focus.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DomData.Controls
{
    public class PromptTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string promptText = string.Empty;
        private bool promptAlways;

        public string PromptText
        {
            get { return promptText; }
            set { promptText = value ?? string.Empty; Invalidate(); }
        }

        /// <summary>Keeps the prompt while the empty box has the focus.</summary>
        public bool PromptAlways
        {
            get { return promptAlways; }
            set { promptAlways = value; Invalidate(); }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && TextLength == 0 && promptText.Length > 0 && (promptAlways || !Focused))
            {
                using (Graphics graphics = CreateGraphics())
                {
                    var bounds = new Rectangle(1, 0, ClientSize.Width - 1, ClientSize.Height);
                    TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
                        | (Multiline ? TextFormatFlags.Top : TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(graphics, promptText, Font, bounds, SystemColors.GrayText, flags);
                }
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
