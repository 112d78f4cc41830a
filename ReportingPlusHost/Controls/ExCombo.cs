/*
 * An owner-drawn drop-down list that shows each task entry as a 32-pixel icon from a shared
 * ImageList, with its name in bold and a grey description line below. It can also pop itself open
 * as a menu near a given point. Each entry is built from an XML file read from the Scheduler
 * folder under the current directory. That file's root attributes give the description and choose
 * the icon index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace ReportingPlusHost.Controls
{
    class ExCombo : ComboBox
    {
        Font boldFont;
        ImageList imageCollection;
        public ExCombo(ImageList imageCollection) : base()
        {
            this.imageCollection = imageCollection;
            boldFont = new Font("Segoe UI", 10F, FontStyle.Bold);
            Font = new Font("Segoe UI", 8F);
            DropDownStyle = ComboBoxStyle.DropDownList;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 36;
            // Eight 36-pixel rows plus a 2-pixel border: 36 * 8 + 2 = 290.
            DropDownHeight = (ItemHeight * 8) + 2;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                boldFont.Dispose();
            base.Dispose(disposing);
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            Graphics grf = e.Graphics;
            // The background is filled before the index check, so the empty edit area is painted
            // too.
            grf.FillRectangle((e.State & DrawItemState.Selected) == DrawItemState.Selected ? Brushes.LightSteelBlue : Brushes.White, e.Bounds);
            if (e.Index < 0) return;
            ExComboItem task = Items[e.Index] as ExComboItem;
            if (task != null)
            {
                grf.DrawImage(imageCollection.Images[task.ImageIndex], e.Bounds.X + 2,  e.Bounds.Y + 2, 32, 32);
                grf.DrawString(task.ToString(), boldFont, Brushes.Black, e.Bounds.X + 34, e.Bounds.Y + 3);
                grf.DrawString(task.Description, Font, Brushes.DimGray, e.Bounds.X + 34, e.Bounds.Y + 19);
            }
        }
        internal void ShowAsMenu(Point point)
        {
            int width = 0;
            for (int i=0; i<Items.Count; i++)
            {
                ExComboItem item = Items[i] as ExComboItem;
                if (item != null)
                { 
                    int n = TextRenderer.MeasureText(item.TaskName, boldFont).Width;
                    if (n > width) width = n;
                    n = TextRenderer.MeasureText(item.Description, Font).Width;
                    if (n > width) width = n;
                }
            }
            // The widest measured text plus 40 covers the 34-pixel text offset used in OnDrawItem
            // and a margin; a widest text of 150 gives 190.
            width += 40;
            // Places the box above the point by its own height plus 24 pixels, then drops it open.
            SetBounds(point.X, point.Y-Height-24, width, 20);
            DroppedDown = true;
        }
   }

    class ExComboItem
    {
        internal int    ImageIndex;
        internal string Description;
        internal string TaskName;

        internal ExComboItem  (string mainDocument, string taskName)
        {
            TaskName = taskName;
            ImageIndex = 0;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(Environment.CurrentDirectory + "\\Scheduler\\" + mainDocument + @"''" + taskName + ".i3skgl");
            Description = doc.ChildNodes[0].Attributes["folder"].Value;
            string typ = doc.ChildNodes[0].Attributes["type"].Value;
            // Type "0" picks image 5, "1" picks image 4, and any other value picks image 6.
            ImageIndex = typ == "0" ? 5 : typ == "1" ? 4 : 6;
        }
        public override string ToString() => TaskName;
    }

}
