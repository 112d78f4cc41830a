/*
 * A custom-painted ribbon with a row of tabs, a search box on the right and groups of buttons
 * below the tabs. Clicking a tab changes SelectedTabIndex, which lays the groups out again so that
 * only those whose GroupTab matches are visible. Button clicks from any group are forwarded as
 * ActionClick with the button's tag string. Each edit of the search text is forwarded as
 * SearchChanged. Tab right edges are measured during painting and reused to hit-test mouse clicks.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using InForum.Resources;

namespace ReportingPlusHost.Ribbon
{
    internal class RibbonControl : Control
    {
        /// <summary>
        /// Height of the tab strip; it is also added to each tab's text width as padding.
        /// </summary>
        const int LINE_TAB_HEIGHT = 24;
        const int TAB_SPACE_GAP = 12;
        const int SEARCH_WIDTH = 120;
        const int SEARCH_HEIGHT = 23;

        internal RibbonControl()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            TabStop = false;//nie obsługuje Tab
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw, true);

            activeTab = new SolidBrush(Color.FromArgb(49, 66, 136));

            tabName = new string[] { InForum.Resources.Text.GetLocal(asm, "menuMain"), InForum.Resources.Text.GetLocal(asm, "menuSettings"), };
            // Filled with each tab's right edge during OnPaint; until the first paint all entries
            // are zero and tab clicks are ignored.
            tabWidthMax = new int[tabName.Length];

            // Hidden until the search label is clicked; the label serves as its frame and
            // placeholder.
            searchText = new TextBox() { BorderStyle = BorderStyle.None, Visible = false };
            searchText.SetBounds(200, 22, 100, 20);
            searchText.LostFocus += new EventHandler(SearchText_LostFocus);
            searchText.TextChanged += new EventHandler(SearchText_TextChanged);
            Controls.Add(searchText);
            searchBack = new Label() { Text = InForum.Resources.Text.GetLocal(asm, "menuSearch"), TextAlign = ContentAlignment.MiddleLeft, ImageAlign = ContentAlignment.MiddleRight, BorderStyle = BorderStyle.FixedSingle, ForeColor = Color.DimGray };
            searchBack.Image = InForum.Resources.Graphic.GetLocalImage(asm, "lupa.png");
            searchBack.MouseDown += new MouseEventHandler(SearchBack_MouseDown);
            searchBack.MouseEnter += new EventHandler(SearchBack_MouseEnter);
            searchBack.MouseLeave += new EventHandler(SearchBack_MouseLeave);
            Controls.Add(searchBack);

            ribbonMain = new RibbonMain(InForum.Resources.Text.GetLocal(asm, "grpGeneruj"), 0);
            ribbonMain.RibbonButtonClick += new EventMessageDelegate(RibbonGroup_RibbonButtonClick);
            Controls.Add(ribbonMain);

            ribbonSettings = new RibbonSettings(InForum.Resources.Text.GetLocal(asm, "grpUstawienia"), 1);
            ribbonSettings.RibbonButtonClick += new EventMessageDelegate(RibbonGroup_RibbonButtonClick);
            Controls.Add(ribbonSettings);
        }

        void SearchText_TextChanged(object sender, EventArgs e)
        {
            // Raises SearchChanged with the full current text on every edit, including when the
            // text is cleared.
            if (SearchChanged != null) SearchChanged(this, searchText.Text);
        }
        void SearchBack_MouseLeave(object sender, EventArgs e)
        {
            searchBack.BackColor = Color.White;
        }
        void SearchBack_MouseEnter(object sender, EventArgs e)
        {
            searchBack.BackColor = Color.FromArgb(112, 242, 242, 242);
        }
        void SearchText_LostFocus(object sender, EventArgs e)
        {
            // Hides the box only when nothing was typed, so a box holding text stays visible.
            if (searchText.Text == string.Empty)
                searchText.Visible = false;
        }
        void SearchBack_MouseDown(object sender, MouseEventArgs e)
        {
            if (!searchText.Visible)
            {
                searchText.Visible = true;
                searchText.Focus();
            }
            else
            {
                // Clicking the label again hides the box only if it is empty.
                SearchText_LostFocus(null, null);
            }
        }

        void RibbonGroup_RibbonButtonClick(object sender, string text)
        {
            if (ActionClick != null)
                ActionClick(this, text);
        }
        /// <summary>
        /// Laying out again shows only the groups of the new tab; repainting the tab strip is left
        /// to the caller, as OnMouseDown does with Invalidate.
        /// </summary>
        internal int SelectedTabIndex { get => selectedTabIndex; set { selectedTabIndex = value; OnLayout(null); } }

        /// <summary>
        /// accessFlag is a bit mask; see RibbonSettings.Settings.
        /// </summary>
        internal void Settings(int accessFlag)
        {
            ribbonSettings.Settings(accessFlag);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics grf = e.Graphics;
            int yMax = Height - 1;
            int x = TAB_SPACE_GAP;
            grf.FillRectangle(Brushes.White, 0, 0, TAB_SPACE_GAP, SEARCH_HEIGHT);
            grf.DrawLine(lineColor, 0, LINE_TAB_HEIGHT, TAB_SPACE_GAP, LINE_TAB_HEIGHT);
            for (int i = 0; i < tabName.Length; i++)
            {
                // Example with the 12-pixel start: tab texts 50 and 70 pixels wide give tabs
                // spanning 12–86 and 86–180, stored as right edges 86 and 180.
                int w = (int)grf.MeasureString(tabName[i], Font).Width + LINE_TAB_HEIGHT;
                // The selected tab draws its horizontal edge at the top instead of along the
                // strip's bottom line, so it looks open toward the groups below.
                int ym = (i == selectedTabIndex ? 0 : LINE_TAB_HEIGHT);
                grf.FillRectangle(i == selectedTabIndex ? activeTab : Brushes.White, x, i == selectedTabIndex ? 1 : 0, w, LINE_TAB_HEIGHT);
                grf.DrawString(tabName[i], Font, i == selectedTabIndex ? Brushes.White : Brushes.DimGray, x + TAB_SPACE_GAP, 6);
                if (ym == 0)
                {
                    grf.DrawLine(lineColor, x, LINE_TAB_HEIGHT, x, 0);
                    grf.DrawLine(lineColor, x + w - 1, LINE_TAB_HEIGHT, x + w - 1, 0);
                }
                grf.DrawLine(lineColor, x, ym, x + w, ym);
                x += w;
                tabWidthMax[i] = x;
            }
            grf.FillRectangle(Brushes.White, x, 0, Width - x, LINE_TAB_HEIGHT);
            grf.DrawLine(lineColor, x, LINE_TAB_HEIGHT, Width, LINE_TAB_HEIGHT);
            grf.DrawLine(lineColor, 0, yMax, Width, yMax);
            grf.FillRectangle(Brushes.White, 0, LINE_TAB_HEIGHT + 1, Width, (Height - LINE_TAB_HEIGHT - 2));
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            if (searchText != null)
                searchText.SetBounds(Width - SEARCH_WIDTH - 48, LINE_TAB_HEIGHT + (Height - LINE_TAB_HEIGHT - searchText.Height) / 2, SEARCH_WIDTH, SEARCH_HEIGHT);
            if (searchBack != null)
                searchBack.SetBounds(Width - SEARCH_WIDTH - 52, LINE_TAB_HEIGHT + (Height - LINE_TAB_HEIGHT - SEARCH_HEIGHT) / 2, SEARCH_WIDTH + 28, SEARCH_HEIGHT);
            int x = 0;
            // Visible groups are placed left to right in the order they were added, starting just
            // below the tab strip; hidden groups keep their old position.
            foreach (Control item in Controls)
            {
                RibbonBase rb = item as RibbonBase;
                if (rb != null)
                {
                    bool show = rb.GroupTab == selectedTabIndex;
                    if (show)
                    {
                        rb.SetBounds(x, LINE_TAB_HEIGHT + 1, 0, 0, BoundsSpecified.Location);
                        x += rb.Width;
                    }
                    if (rb.Visible != show)
                        rb.Visible = show;
                }
            }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Picks the first tab whose right edge lies past the click; clicks right of the last
            // tab change nothing.
            if (e.Y <= LINE_TAB_HEIGHT && e.X > TAB_SPACE_GAP)
                for (int i = 0; i < tabWidthMax.Length; i++)
                    if (e.X < tabWidthMax[i])
                    {
                        SelectedTabIndex = i;
                        Invalidate();
                        break;
                    }
        }
        internal delegate void EventMessageDelegate(object sender, string text);

        Pen lineColor = Pens.Silver;
        string[] tabName;
        int[] tabWidthMax;

        int selectedTabIndex = 0;
        SolidBrush activeTab;

        TextBox searchText;
        Label searchBack;
        RibbonMain ribbonMain;
        RibbonSettings ribbonSettings;
        internal event EventMessageDelegate SearchChanged;
        internal event EventMessageDelegate ActionClick;
    }
}
