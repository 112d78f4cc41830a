/*
 * Button groups shown under the ribbon tabs. RibbonBase holds a group's caption and the tab index
 * it belongs to, and paints the caption and a right-hand separator. It turns clicks on its child
 * labels into RibbonButtonClick, carrying the label's Tag string. Each derived group adds
 * fixed-size image labels in its constructor and then calls ConnectToControls, which wires hover
 * and click handlers and sizes the group to its children. The settings group can also enable or
 * disable its buttons from a bit mask.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using InForum.Resources;

namespace ReportingPlusHost.Ribbon
{
    internal class RibbonBase : Control
    {
        /// <summary>
        /// Shared by all groups; text is centred on both axes around the point given to DrawString.
        /// </summary>
        static StringFormat groupFormat = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        static Font groupFont = new Font("Segoe UI", 8, FontStyle.Regular);

        internal string Group   { get; set; }
        /// <summary>
        /// Compared with RibbonControl's selected tab index to decide whether the group is shown.
        /// </summary>
        internal int GroupTab   { get; set; }

        private RibbonBase() : base()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
        }
        internal RibbonBase(string groupName, int groupTab)
        {
            Group = groupName;
            GroupTab = groupTab;
        }
        /// <summary>
        /// Must run after all child labels are added, because it wires only the controls present.
        /// It sets Width to the rightmost child edge plus 1, so RibbonMain's last label, ending at
        /// 287, gives 288; Height is always 72.
        /// </summary>
        internal void ConnectToControls()
        {
            int rightPos = 0;
            foreach (Control cnt in Controls)
            {
                cnt.MouseEnter += new EventHandler(Button_MouseEnter);
                cnt.MouseLeave+= new EventHandler(Button_MouseLeave);
                cnt.Click+=new EventHandler(Button_Click);
                if (cnt.Right > rightPos) rightPos = cnt.Right;
            }
            Width = rightPos + 1;
            Height= 72;
        }
        void Button_Click(object sender, EventArgs e)
        {
            // Only labels react; the event's sender is the group, not the label, and a label
            // without a string Tag sends null.
            Label button = sender as Label;
            if (button != null && RibbonButtonClick != null)
                RibbonButtonClick(this, button.Tag as string);
        }
        void Button_MouseLeave(object sender, EventArgs e)
        {
            Label button = sender as Label;
            if (button != null)
                button.BackColor = Color.White;
        }
        void Button_MouseEnter(object sender, EventArgs e)
        {
            Label button = sender as Label;
            if (button != null)
                button.BackColor = Color.FromArgb(215, 234, 251);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics grf = e.Graphics;
            // Clears the bottom 15-pixel caption band under the 58-pixel buttons.
            grf.FillRectangle(Brushes.White, 0, Height -15, Width, 15);
            if (! string.IsNullOrEmpty(Group))
                grf.DrawString(Group, groupFont, Enabled ? Brushes.DimGray : Brushes.LightGray, new PointF(Width * 0.5f, Height - 5), groupFormat);
            // Vertical separator on the right edge, inset 4 pixels at the top and 8 at the bottom.
            grf.DrawLine(Pens.Silver, Width - 1, 4, Width - 1, Height - 8);
        }

        internal event RibbonControl.EventMessageDelegate RibbonButtonClick;    
    }

    internal class RibbonSettings : RibbonBase
    {
        Label dbSettings;
        Label paramSettings;
        Label mailSettings;

        internal RibbonSettings(string groupName, int groupTab) : base(groupName, groupTab)
        {
            TabStop = false;//nie obsługuje Tab

            Assembly asm = Assembly.GetExecutingAssembly();

            // The Tag is the command text passed out through RibbonButtonClick.
            dbSettings = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "DBSettings" };
            dbSettings.Image = InForum.Resources.Graphic.GetLocalImage(asm, "dbsettings.png");
            // Labels are 74 pixels wide but placed 71 apart, so neighbours overlap by 3 pixels.
            dbSettings.SetBounds(0, 0, 74, 58); dbSettings.Text = InForum.Resources.Text.GetLocal(asm, "setDB"); 
            Controls.Add(dbSettings);
            paramSettings = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "ParamSettings" };
            paramSettings.Image = InForum.Resources.Graphic.GetLocalImage(asm, "params.png");
            paramSettings.SetBounds(71, 0, 74, 58); paramSettings.Text = InForum.Resources.Text.GetLocal(asm, "setParams"); 
            Controls.Add(paramSettings);
            mailSettings = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "MailSettings" };
            mailSettings.Image = InForum.Resources.Graphic.GetLocalImage(asm, "Mail.png");
            mailSettings.SetBounds(142, 0, 74, 58); mailSettings.Text = InForum.Resources.Text.GetLocal(asm, "setMail"); 
            Controls.Add(mailSettings);

            ConnectToControls();
        }
        internal void Settings(int accessFlag)
        {
            // Bit 1 enables the database button, bit 2 the parameters button and bit 4 the mail
            // button; for example, 5 enables database and mail and disables parameters.
            dbSettings.Enabled = (accessFlag & 1) > 0;
            paramSettings.Enabled = (accessFlag & 2) > 0;
            mailSettings.Enabled = (accessFlag & 4) > 0;
        }
    }
    internal class RibbonMain : RibbonBase
    {
        Label openReport;
        Label openCube;
        Label openPDF;
        Label openExcel;

        internal RibbonMain(string groupName, int groupTab) : base(groupName, groupTab)
        {
            TabStop = false;//nie obsługuje Tab

            Assembly asm = Assembly.GetExecutingAssembly();

            // Tags are passed verbatim to RibbonControl.ActionClick when the label is clicked.
            openReport = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "10AsReport" };
            openReport.Image = InForum.Resources.Graphic.GetLocalImage(asm, "report.png");
            openReport.Text = InForum.Resources.Text.GetLocal(asm, "menuAsReport");
            openReport.SetBounds(0, 0, 74, 58);
            Controls.Add(openReport);
            openCube = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "11AsCube" };
            openCube.Image = InForum.Resources.Graphic.GetLocalImage(asm, "cube.png");
            openCube.Text = InForum.Resources.Text.GetLocal(asm, "menuAsCube");
            openCube.SetBounds(71, 0, 74, 58);
            Controls.Add(openCube);
            openPDF = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "04AsPDF" };
            openPDF.Image = InForum.Resources.Graphic.GetLocalImage(asm, "pdf.png");
            openPDF.Text = InForum.Resources.Text.GetLocal(asm, "menuAsPDF");
            openPDF.SetBounds(142, 0, 74, 58);
            Controls.Add(openPDF);
            openExcel = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5), Tag = "16AsExcel" };
            openExcel.Image = InForum.Resources.Graphic.GetLocalImage(asm, "excel.png");
            openExcel.Text = InForum.Resources.Text.GetLocal(asm, "menuAsXLS");
            openExcel.SetBounds(213, 0, 74, 58);
            Controls.Add(openExcel);

            ConnectToControls();
        }
    }
    internal class RibbonTasks : RibbonBase
    {
        /// <summary>
        /// Public fields with no Tag, so clicks on them raise RibbonButtonClick with null text.
        /// </summary>
        internal Label OpenTask;
        internal Label OpenDropDown;

        internal RibbonTasks(string groupName, int groupTab) : base(groupName, groupTab)
        {
            TabStop = false;//nie obsługuje Tab

            Assembly asm = Assembly.GetExecutingAssembly();

            // The image sits at the top and the text at the bottom of the 58-pixel label, with 5
            // pixels of padding above and below.
            OpenTask = new Label() { TextAlign = ContentAlignment.BottomCenter, ImageAlign = ContentAlignment.TopCenter, AutoSize = false, Padding = new Padding(0, 5, 0, 5) };
            OpenTask.Image = InForum.Resources.Graphic.GetLocalImage(asm, "Task.png");
            OpenTask.Text = InForum.Resources.Text.GetLocal(asm, "menuTask");
            OpenTask.SetBounds(0, 0, 74, 58);
            Controls.Add(OpenTask);
            OpenDropDown = new Label() { TextAlign = ContentAlignment.MiddleCenter, AutoSize = false, Padding = new Padding(0, 0, 0, 0) };
            OpenDropDown.Text = "˅";
            // A 20-pixel arrow strip that overlaps the task button by 3 pixels; the group ends up
            // 92 pixels wide.
            OpenDropDown.SetBounds(71, 0, 20, 58);
            Controls.Add(OpenDropDown);

            ConnectToControls();
        }
    }
}
