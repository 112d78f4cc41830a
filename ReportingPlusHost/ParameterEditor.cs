/*
 * Edits parameter definitions and hosts the list of parameter inputs. ParameterItemEditor is a
 * modal form that works on a clone of a ParameterItem's parameter and rebuilds its value field
 * when the type, input method or source changes. It copies its fields back to the item only on OK
 * and remembers its last bounds across uses. ParameterEditor is a scrolling panel: LoadParameters
 * reads stored data and source lists, then creates one editor per visible parameter with folder
 * headers. ActivateParameters chooses which editors show, OnLayout stacks them at fixed heights,
 * and ApplyParameters validates them and sets status flags.
 */
using InForum.DataEngine;
using InForum.Document.Template.ExternalDataSpace;
using InForum.Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ReportingPlusHost
{
    /// <summary>
    /// Modal editor for one parameter's name, description, type, input method, visibility, source
    /// and value.
    /// </summary>
    class ParameterItemEditor : Form
    {
        private ParameterConfig parameter;
        private TextBox txtName;
        private TextBox txtDescription;
        private ComboBox cmbType;
        private ComboBox cmbMulti;
        private ComboBox cmbHidden;
        private Control ctrlValue;
        private TextBox txtSource;

        /// <summary>
        /// Last bounds shared by every instance; a width of 0 means the form has not been shown
        /// yet, so Show centres it on the screen.
        /// </summary>
        private static int posX = 0;
        private static int posY = 0;
        private static int width = 0;
        private static int height = 0;

        private ParameterItemEditor(ParameterItem item)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            ShowIcon = false;
            this.Text = InForum.Resources.Text.GetLocal(assembly, "PrmTitle");
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Color.White;
            ClientSize = new Size(438, 570);
            // The form may be narrowed to 400 pixels but never made shorter than its initial outer
            // height.
            this.MinimumSize = new Size(400, this.Height);
            ShowInTaskbar = false;

            var plainFont = new Font("Segoe UI Semibold", 13, FontStyle.Regular, GraphicsUnit.Pixel);
            // Edits go to a clone, so Cancel leaves the item untouched. The clone's Description is
            // replaced by a localised caption used as the value field's label, so ApplyValues
            // never copies the description into the clone.
            parameter = item.Parameter.Clone();
            parameter.Description = InForum.Resources.Text.GetLocal(assembly, "PrmValue");

            var lblLogo = new Label()
            {
                ImageAlign = ContentAlignment.TopCenter,
                Image = Graphic.GetLocalImage(assembly, "logo.png"),
                Anchor = AnchorStyles.Top,
            };
            lblLogo.SetBounds(88, 2, 242, 68);
            this.Controls.Add(lblLogo);

            var lblName = new Label()
            {
                AutoSize = true
            };
            lblName.Text = InForum.Resources.Text.GetLocal(assembly, "PrmName");
            lblName.SetBounds(16, 82, 10, 16);
            this.Controls.Add(lblName);

            txtName = new TextBox()
            {
                Font = plainFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            txtName.Text = item.Parameter.Name;
            txtName.SetBounds(17, 98, 400, 20);
            // The name is locked while UsedBy is greater than 0.
            txtName.ReadOnly = item.Parameter.UsedBy > 0;
            this.Controls.Add(txtName);

            lblName = new Label()
            {
                AutoSize = true
            };
            lblName.Text = InForum.Resources.Text.GetLocal(assembly, "PrmDesc");
            lblName.SetBounds(16, 142, 10, 16);
            this.Controls.Add(lblName);

            txtDescription = new TextBox()
            {
                Font = plainFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            txtDescription.Text = item.Parameter.Description;
            txtDescription.SetBounds(17, 158, 400, 20);
            this.Controls.Add(txtDescription);

            lblName = new Label()
            {
                AutoSize = true
            };
            lblName.Text = InForum.Resources.Text.GetLocal(assembly, "PrmType");
            lblName.SetBounds(16, 202, 10, 16);
            this.Controls.Add(lblName);

            cmbType = new ComboBox()
            {
                Font = plainFont,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            cmbType.Items.AddRange(new object[] {
                InForum.Resources.Text.GetLocal(assembly, "PrmType1"),
                InForum.Resources.Text.GetLocal(assembly, "PrmType2"),
                InForum.Resources.Text.GetLocal(assembly, "PrmType3")});
            // Date maps to index 2, Numeric to 1 and every other type to 0 (string); ApplyValues
            // reverses this mapping.
            cmbType.SelectedIndex =
                item.Parameter.DataType == (int)ColumnBase.ExternalTypeEnum.Date ? 2 :
                item.Parameter.DataType == (int)ColumnBase.ExternalTypeEnum.Numeric ? 1 : 0;
            cmbType.SelectedIndexChanged += new EventHandler(FieldChanged);
            cmbType.SetBounds(17, 218, 400, 20);
            this.Controls.Add(cmbType);

            lblName = new Label()
            {
                AutoSize = true
            };
            lblName.Text = InForum.Resources.Text.GetLocal(assembly, "PrmMulti");
            lblName.SetBounds(16, 262, 10, 16);
            this.Controls.Add(lblName);

            cmbMulti = new ComboBox()
            {
                Font = plainFont,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            cmbMulti.Items.AddRange(new object[] {
                InForum.Resources.Text.GetLocal(assembly, "PrmMulti0"),
                InForum.Resources.Text.GetLocal(assembly, "PrmMulti1"),
                InForum.Resources.Text.GetLocal(assembly, "PrmMulti2"),
                InForum.Resources.Text.GetLocal(assembly, "PrmMulti3")});
            // The index is InputMethod + 1, so InputMethod -1 selects the first item; ApplyValues
            // subtracts 1. With four items, a value outside -1..2 makes SelectedIndex throw
            // ArgumentOutOfRangeException.
            cmbMulti.SelectedIndex = item.Parameter.InputMethod + 1;
            cmbMulti.SelectedIndexChanged += new EventHandler(FieldChanged);
            cmbMulti.SetBounds(17, 278, 400, 20);
            this.Controls.Add(cmbMulti);

            lblName = new Label()
            {
                AutoSize = true
            };
            lblName.Text = InForum.Resources.Text.GetLocal(assembly, "PrmHidden");
            lblName.SetBounds(16, 322, 10, 16);
            this.Controls.Add(lblName);

            cmbHidden = new ComboBox()
            {
                Font = plainFont,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            cmbHidden.Items.AddRange(new object[] {
                InForum.Resources.Text.GetLocal(assembly, "PrmHidden1"),
                InForum.Resources.Text.GetLocal(assembly, "PrmHidden2")});
            // Only "1" selects index 1; ApplyValues writes the index back as "0" or "1".
            cmbHidden.SelectedIndex = item.Parameter.Hidden == "1" ? 1 : 0;
            cmbHidden.SetBounds(17, 338, 400, 20);
            this.Controls.Add(cmbHidden);

            lblName = new Label()
            {
                AutoSize = true
            };
            lblName.Text = InForum.Resources.Text.GetLocal(assembly, "PrmSource");
            lblName.SetBounds(16, 442, 10, 16);
            this.Controls.Add(lblName);

            txtSource = new TextBox()
            {
                Font = plainFont,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            txtSource.Text = item.Parameter.Source;
            txtSource.SetBounds(17, 458, 400, 50);
            // The source list is reloaded only when the box loses focus; TextChanged only switches
            // between plain and list mode as the box empties or fills.
            txtSource.LostFocus += new EventHandler(FieldChanged);
            txtSource.TextChanged += new EventHandler(txtSource_TextChanged);
            this.Controls.Add(txtSource);

            var btnOK = new Button()
            {
                Text = InForum.Resources.Text.GetLocal(assembly, "OK"),
                DialogResult = DialogResult.OK,
                BackColor = Color.WhiteSmoke,
                Anchor = AnchorStyles.Bottom,
            };
            btnOK.SetBounds(120, 525, 98, 30);
            this.Controls.Add(btnOK);

            var btnCancel = new Button()
            {
                Text = InForum.Resources.Text.GetLocal(assembly, "Cancel"),
                DialogResult = DialogResult.Cancel,
                BackColor = Color.WhiteSmoke,
                Anchor = AnchorStyles.Bottom,
            };
            btnCancel.SetBounds(222, 525, 98, 30);
            this.Controls.Add(btnCancel);

            CreateValueField();
        }

        /// <summary>
        /// Clearing the source drops the list, rebuilds the value field and selects the first input
        /// method. Typing into an empty box installs a one-slot DimensionSpace and selects index 2.
        /// A changed index fires FieldChanged, which applies the form and, when the source is not
        /// empty, tries to load it.
        /// </summary>
        private void txtSource_TextChanged(object sender, EventArgs e)
        {
            var len = txtSource.TextLength;
            if (len == 0 && parameter.Dimension != null)
            {
                parameter.Dimension = null;
                CreateValueField();
                cmbMulti.SelectedIndex = 0;
                // After the rebuild, a DataEditor shows the parameter's stored value as text.
                if (ctrlValue is DataEditor) (ctrlValue as DataEditor).InternalEditor.Text = parameter.Value;
                ctrlValue.Refresh();
            }
            if (len > 0 && parameter.Dimension == null)
            {
                parameter.Dimension = new DimensionSpace(1);
                cmbMulti.SelectedIndex = 2;
                ctrlValue.Refresh();
            }
        }

        /// <summary>
        /// Copies the form into the clone, then resolves a non-empty source. A source starting with
        /// '=' has no list; any other source is loaded through ExternalDataSpace, and its first
        /// dimension becomes the list. Any exception leaves the parameter without a list, and the
        /// value field is rebuilt in every case.
        /// </summary>
        private void FieldChanged(object sender, EventArgs e)
        {
            ApplyValues(parameter);
            if (!string.IsNullOrEmpty(parameter.Source))
            {
                this.Cursor = Cursors.WaitCursor;
                // Lets the wait cursor appear before a possibly slow load.
                Application.DoEvents();
                try
                {
                    var dsp = new ExternalDataSpace();
                    if (parameter.Source[0] == '=')
                    {
                        parameter.Dimension = null;
                    }
                    else
                    {
                        dsp.Add(parameter.SourceDefinition);
                        var dataSpace = dsp.GetDataSpace();
                        parameter.Dimension = dataSpace.Dimensions[0];
                    }
                }
                catch
                {
                    parameter.Dimension = null;
                }
                this.Cursor = Cursors.Default;
            }
            CreateValueField();
        }

        /// <summary>
        /// A date parameter without a list gets a DateValidValue, and everything else gets a
        /// DataEditor. A field that already has the wanted type is kept and only re-laid out;
        /// otherwise it is replaced and disposed.
        /// </summary>
        private void CreateValueField()
        {
            var t = parameter.DataType == (int)InForum.DataEngine.ColumnBase.ExternalTypeEnum.Date && parameter.Dimension == null ? typeof(DateValidValue) : typeof(DataEditor);
            if (ctrlValue != null)
            {
                // Runs before the type check so a kept DataEditor recomputes its inner width, for
                // example reserving COMBO_SIZE once a list appears.
                ctrlValue.PerformLayout();
                if (ctrlValue.GetType() == t) return;
                this.Controls.Remove(ctrlValue);
                ctrlValue.Dispose();
            }
            ctrlValue = t == typeof(DateValidValue) ? (Control)new DateValidValue(parameter) : new DataEditor(parameter);
            ctrlValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Placed at y=380 between the hidden combo and the source label, as wide as the source
            // box.
            ctrlValue.SetBounds(17, 380, txtSource.Width, 39);
            ctrlValue.TabIndex = 11;
            this.Controls.Add(ctrlValue);
        }

        /// <summary>
        /// Called with the clone from FieldChanged and with the original item's parameter on OK.
        /// When param is the clone, the UIValue, Value and Dimension lines assign the clone's own
        /// values to itself.
        /// </summary>
        internal void ApplyValues(ParameterConfig param)
        {
            if (parameter == null || param == null) return;
            (ctrlValue as IParameterApply).ApplyParameter();
            param.Name = txtName.Text;
            if (param != parameter) param.Description = txtDescription.Text;
            param.DataType = (int)(cmbType.SelectedIndex == 2 ? ColumnBase.ExternalTypeEnum.Date : cmbType.SelectedIndex == 1 ? ColumnBase.ExternalTypeEnum.Numeric : ColumnBase.ExternalTypeEnum.String);
            param.InputMethod = cmbMulti.SelectedIndex - 1;
            param.Hidden = cmbHidden.SelectedIndex.ToString();
            param.UIValue = parameter.UIValue;
            param.Value = parameter.Value;
            param.Source = txtSource.Text;
            param.Dimension = parameter.Dimension;
        }

        /// <summary>
        /// A null item returns Cancel without showing a form. On OK the form is copied onto
        /// item.Parameter. Bounds are saved whatever the result.
        /// </summary>
        internal static DialogResult Show(ParameterItem item)
        {
            if (item == null) return DialogResult.Cancel;

            var editor = new ParameterItemEditor(item) { StartPosition = width == 0 ? FormStartPosition.CenterScreen : FormStartPosition.Manual };
            if (width > 0) editor.SetBounds(posX, posY, width, height);
            var result = editor.ShowDialog();
            if (result == DialogResult.OK)
            {
                editor.ApplyValues(item.Parameter);
            }
            posX = editor.Left;
            posY = editor.Top;
            width = editor.Width;
            height = editor.Height;

            editor.Dispose();
            return result;
        }
    }

    /// <summary>
    /// Scrolling host for the parameter input cells and folder headers. Child order matters because
    /// each folder header must precede its parameters.
    /// </summary>
    class ParameterEditor : Control
    {
        /// <summary>
        /// Number of parameters flagged NEW in the last LoadParameters, hidden ones included.
        /// </summary>
        internal int NewParameters = 0;

        private string txtInfo;
        private Label lblInfo;
        private VScrollBar scroll;
        private AppConfig config;
        private InForum.DataEngine.DataSpace parameterData;

        internal ParameterEditor(string txtInfo)
        {
            TabStop = false;
            this.txtInfo = txtInfo;
            // The scroll bar gets a parent only in OnLayout, when the content overflows.
            scroll = new VScrollBar() { SmallChange = 32 };
            scroll.Scroll += new ScrollEventHandler(Scroll_Scroll);
        }

        private void Scroll_Scroll(object sender, ScrollEventArgs e)
        {
            // Relayout happens only when a scroll ends, so the content moves on release rather
            // than following the thumb.
            if (e.Type == ScrollEventType.EndScroll && scroll.Visible) PerformLayout();
        }
        /// <summary>
        /// Stored data is read only when there is a connection that is either a text source or has
        /// a secure connection string. The children are then rebuilt in parameter order.
        /// </summary>
        internal void LoadParameters(AppConfig config)
        {
            this.config = config;
            if (config.Connection != null)
            {
                if (config.Connection.ConnectionType == (int)ExternalSource.SourceType.Text || !string.IsNullOrEmpty(config.Connection.SecureConnectionString))
                {
                    ReadParameterData();
                }
            }
            SuspendLayout();
            // The old editors and folder headers are released; the scroll bar is kept.
            for (int i = Controls.Count - 1; i >= 0; i--)
                if (Controls[i] != scroll) Controls[i].Dispose();
            // Clear also detaches the scroll bar; OnLayout re-parents it when needed.
            Controls.Clear();
            lblInfo = new Label() { Text = txtInfo, ForeColor = Color.DimGray, Visible = false, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblInfo);
            string folder = null;
            NewParameters = 0;
            foreach (var param in config.Parameters)
            {
                if (param.Hidden != "1")
                {
                    // Same choice as ParameterItemEditor.CreateValueField: a date without a list
                    // gets a DateValidValue, and anything else gets a DataEditor.
                    Control ctrl = param.DataType == (int)InForum.DataEngine.ColumnBase.ExternalTypeEnum.Date && param.Dimension == null ? (Control)new DateValidValue(param) : new DataEditor(param);
                    ctrl.CreateControl();
                    ctrl.Visible = false;
                    // A header is added when the folder differs from the previous visible
                    // parameter's folder, so two separate runs of the same folder get two headers.
                    // A null folder ends a run without a header.
                    if (folder != param.Folder)
                    {
                        if ((folder = param.Folder) != null)
                        {
                            var fctrl = new FolderControl(folder);
                            fctrl.CreateControl();
                            fctrl.Visible = false;
                            Controls.Add(fctrl);
                        }
                    }
                    Controls.Add(ctrl);
                }
                else
                {
                    // Hidden parameters get no editor; their current value is accepted directly.
                    param.AcceptValue();
                }
                // New parameters are counted for the caller.
                if ((param.IsChanged & ParameterFlag.NEW) > 0) NewParameters++;
            }
            ResumeLayout();
        }

        /// <summary>
        /// Loads saved values from the ParameterData file if it exists and adds every parameter
        /// source. A '=' source adds itself through AddValue; any other source is added as a
        /// definition. The space is then evaluated, and the results are copied into parameters by
        /// exact name match.
        /// </summary>
        private void ReadParameterData()
        {
            ExternalDataSpace dataSpaces = null;
            if (File.Exists(config.ParameterData))
            {
                using (var ms = new FileStream(config.ParameterData, FileMode.Open, FileAccess.Read))
                    dataSpaces = new ExternalDataSpace(ms);
            }

            var hasSources = 0;
            foreach (var param in config.Parameters)
            {
                if (!string.IsNullOrEmpty(param.Source)) hasSources++;
            }
            if (hasSources > 0)
            {
                if (dataSpaces == null) dataSpaces = new ExternalDataSpace();
                foreach (var param in config.Parameters)
                {
                    if (!string.IsNullOrEmpty(param.Source))
                    {
                        if (param.Source[0] == '=') param.AddValue(dataSpaces);
                        else dataSpaces.Add(param.SourceDefinition);
                    }
                }
            }
            if (dataSpaces != null)
            {
                foreach (ExternalDimensionSpace space in dataSpaces.Dimensions)
                {
                    if (space.Sources.Count > 0)
                    {
                        ExternalSource source = space.Sources[0];
                        // Only the first source of each dimension, and only if its type matches
                        // the configured connection, gets the connection string; without a secure
                        // string it gets an empty one.
                        if ((int)source.Type == config.Connection.ConnectionType)
                        {
                            source.SourceConnection = string.IsNullOrEmpty(config.Connection.SecureConnectionString) ? string.Empty : config.Connection.CreateConnectionString();
                        }
                    }
                }

                parameterData = dataSpaces.GetDataSpace(true, true);
                for (int idm = 0; idm < parameterData.LoadedMeasures; idm++)
                {
                    var m = parameterData.Measures[idm];
                    for (var idc = 0; idc < m.LoadedColumns; idc++)
                    {
                        var c = m.Columns[idc];
                        foreach (var param in config.Parameters)
                        {
                            if (param.Name == c.Text)
                            {
                                // A numeric first row overrides a string one from the same column,
                                // and a first number of -1e+307 leaves the value unchanged.
                                if (c.stringData != null) param.Value = c.stringData[0];
                                if (c.doubleData != null && c.doubleData[0].Value != -1e+307)
                                {
                                    if (c.ExternalType == ColumnBase.ExternalTypeEnum.Date)
                                        param.Value = DateTime.FromOADate(c.doubleData[0].Value + 2).ToString("yyyy-MM-dd");
                                    else param.Value = c.doubleData[0].ToString();
                                }
                            }
                        }
                    }
                }
                for (int idd = 0; idd < parameterData.LoadedDimensions; idd++)
                {
                    var d = parameterData.Dimensions[idd];
                    foreach (var param in config.Parameters)
                    {
                        if (param.Name == d.Text)
                        {
                            // Every parameter with the dimension's exact name takes it as its
                            // value list.
                            param.Dimension = d;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resizes relayout only while visible; OnVisibleChanged catches up on resizes missed while
        /// hidden.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (Visible) PerformLayout();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) OnResize(null);
        }

        /// <summary>
        /// The first pass decides visibility and total height, and the second pass stacks the
        /// visible children. Inactive editors keep whatever Visible value they had;
        /// ActivateParameters hides everything beforehand.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            int height = 0;
            int folderControls = 0;
            FolderControl folderControl = null;
            foreach (Control c in Controls)
            {
                var pr = c as IParameterApply;
                if (pr != null)
                {
                    if (pr.IsActive)
                    {
                        // A parameter without a folder ends the current header run; any non-editor
                        // child starts a new run, with a null header if it is not a FolderControl.
                        if (pr.Parameter.Folder == null) folderControl = null;
                        if (folderControl != null)
                        {
                            // A header becomes visible, and adds 32 pixels, only for the first
                            // active parameter of its run. Its parameters add 56 pixels each only
                            // when it is expanded. For example, 3 loose parameters plus an
                            // expanded folder of 2 give 3*56 + 32 + 2*56 = 312.
                            if (folderControls++ == 0)
                            {
                                height += 32;
                                folderControl.Visible = true;
                            }
                            if (folderControl.IsExpanded)
                            {
                                height += 56;
                                c.Visible = true;
                            }
                            else
                            {
                                c.Visible = false;
                            }
                        }
                        else
                        {
                            folderControls = 0;
                            height += 56;
                            c.Visible = true;
                        }
                    }
                }
                else
                {
                    folderControl = c as FolderControl;
                    folderControls = 0;
                }
            }
            int y = 10;
            int width = Width - 20;
            // When content is taller than the client area, the scroll bar sits on the right with
            // Maximum set to the content height and LargeChange set to the visible height. Content
            // is shifted up by the scroll value and narrowed by 14 more pixels.
            if (height > Height)
            {
                if (scroll.Parent == null) scroll.Parent = this;
                scroll.SetBounds(width + 4, 0, 16, Height);
                if (scroll.Maximum != height) scroll.Maximum = height;
                if (scroll.LargeChange != Height) scroll.LargeChange = Height;
                y = 10 - scroll.Value;
                scroll.Visible = true;
                width -= 14;
            }
            else
            {
                scroll.Visible = false;
            }
            foreach (Control c in Controls)
            {
                if (c.Visible && c != scroll && c != lblInfo)
                {
                    if (c is IParameterApply)
                    {
                        // Editors are 39 pixels high on a 56-pixel step, and headers 18 high on a
                        // 32-pixel step, matching the heights summed above.
                        c.SetBounds(10, y, width, 39);
                        y += 56;
                    }
                    else
                    {
                        c.SetBounds(2, y, width, 18);
                        y += 32;
                    }
                }
            }

            if (lblInfo != null)
            {
                // The info text shows only when nothing was placed, which leaves y at its starting
                // value of 10.
                if (y > 10)
                {
                    lblInfo.Visible = false;
                }
                else
                {
                    lblInfo.SetBounds(10, 0, width, Height - 20);
                    lblInfo.Visible = true;
                }
            }
        }

        /// <summary>
        /// Hides every child, including headers and the info label, and marks as active only the
        /// editors whose parameter name is in the set. ResumeLayout then triggers OnLayout, which
        /// shows what is needed.
        /// </summary>
        internal void ActivateParameters(HashSet<string> list)
        {
            SuspendLayout();
            foreach (Control c in Controls)
            {
                c.Visible = false;
                var p = c as IParameterApply;
                if (p != null)
                {
                    p.IsActive = list.Contains(p.Parameter.Name);
                }
            }
            ResumeLayout();
        }
        /// <summary>
        /// Clears the three status flags on every editor's parameter, then checks active editors,
        /// or all of them when toAll is set. A failure sets INCORRECT, plus NO_VALUE if the value
        /// is empty. A UIValue that differs from InitialValue sets INIT_MODIF. The loop never stops
        /// early, so every bad parameter is flagged, and the result is false if any failed.
        /// </summary>
        internal bool ApplyParameters(bool toAll)
        {
            var valid = true;
            foreach (var c in Controls)
            {
                var p = c as IParameterApply;
                if (p != null)
                {
                    p.Parameter.IsChanged &= ~(ParameterFlag.INCORRECT | ParameterFlag.NO_VALUE | ParameterFlag.INIT_MODIF);
                    if (toAll || p.IsActive)
                    {
                        if (!p.ApplyParameter())
                        {
                            if (string.IsNullOrEmpty(p.Parameter.Value)) p.Parameter.IsChanged |= ParameterFlag.NO_VALUE;
                            p.Parameter.IsChanged |= ParameterFlag.INCORRECT;
                            valid = false;
                        }
                        if (p.Parameter.UIValue != p.Parameter.InitialValue) p.Parameter.IsChanged |= ParameterFlag.INIT_MODIF;
                    }
                }
            }
            return valid;
        }
    }
}
