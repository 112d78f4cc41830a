/*
 * Status bar split at SplitWidth into a left tab showing TextSettings and a right area showing
 * TextConnection with a size grip. The tab is drawn only when the split is wider than 40 pixels,
 * and its measured width is kept for hit testing. The cursor becomes a hand over the tab, and only
 * then is a click passed on. TextFunction sets the tab's text colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ReportingPlusHost.Ribbon
{
    internal class RibbonStatus : Control
    {
        internal RibbonStatus()
        {
            TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw, true);
            textBrush = Brushes.RoyalBlue;
        }
        internal int SplitWidth { get => splitWidth; set { splitWidth = value; Invalidate(); } }
        internal string TextSettings { get => textSettings; set { textSettings = value; Invalidate(); } }
        internal string TextConnection { get => textConnection; set { textConnection = value; Invalidate(); } }
        /// <summary>
        /// 0 draws the text blue, 1 red and any other value grey; a negative value also turns off
        /// the hand cursor and clicks.
        /// </summary>
        internal int TextFunction { set { switch (value) { case 0: textBrush = Brushes.RoyalBlue; break; case 1: textBrush = Brushes.Red; break; default: textBrush = Brushes.Gray; break; } options = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics grf = e.Graphics;
            if (splitWidth > 40)
            {
                grf.FillRectangle(Brushes.White, 0, 0, splitWidth, Height);
                grf.DrawString(textSettings, Font, textBrush, 10, 2);
                // Text width plus 16 pixels; the outline steps down to y 17 between x 4 and this
                // width to draw the tab.
                tabWidth = TextRenderer.MeasureText(textSettings, Font).Width + 16;
                grf.DrawLines(Pens.Silver, new Point[] {   new Point(0, 0),
                                                    new Point(4, 0),
                                                    new Point(4, 17),
                                                    new Point(tabWidth, 17),
                                                    new Point(tabWidth, 0),
                                                    new Point(splitWidth, 0)});
            }
            // Clamped on every paint so the hit area never passes the split; when the tab is not
            // drawn, the last measured width is kept.
            if (tabWidth > splitWidth)
                tabWidth = splitWidth;
            grf.DrawLine(Pens.Silver, splitWidth, 0, splitWidth, Height);
            grf.FillRectangle(Brushes.White, splitWidth + 1, 1, Width, Height);
            grf.DrawString(textConnection, Font, Brushes.Black, splitWidth + 11, 6);

            grf.DrawLine(Pens.Silver, splitWidth + 6, 0, splitWidth + 6, Height);
            grf.DrawLine(Pens.Silver, splitWidth, 0, Width, 0);
            ControlPaint.DrawSizeGrip(grf, Color.Silver, new Rectangle(Width - 17, Height - 16, 16, 16));
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Before the first paint tabWidth is 0, so no hand cursor appears.
            Cursor cursor = options >= 0 && e.X < tabWidth && e.X > 4 ? Cursors.Hand : Cursors.Default;
            if (Cursor != cursor)
                Cursor = cursor;
        }
        protected override void OnClick(EventArgs e)
        {
            // The click counts only when the last mouse move set the hand cursor, that is, over
            // the tab.
            if (options >= 0 && Cursor == Cursors.Hand)
                base.OnClick(e);
        }

        int tabWidth;
        int splitWidth;
        int options = 0;
        Brush textBrush;
        string textSettings;
        string textConnection;
    }
}
