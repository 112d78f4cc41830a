/*
 * Provides a modal editor for an AppConfig's parameter list, shown as a tree of parameter items
 * and top-level folders. EditParameterConfig builds the tree from config.Parameters. The context
 * menu and double-click drive add, edit, folder and delete actions, which set ParameterFlag bits
 * in each parameter's IsChanged, and lstParams_DrawItem renders those bits as status text.
 * SaveParameters rewrites the Parameters element of the config file in tree order, rebuilds
 * config.Parameters and clears the flags, while OnClosing offers to save whenever USER_MODIF or
 * NEW bits remain. ConfigTree limits drag and drop so folders stay at the top level, and
 * FolderEditor renames a folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

using DomData.Controls;

using InForum.Resources;

namespace ReportingPlusHost
{
	class ParamForm : Form
	{
		ConfigTree lstParams;
		Font boldFont;
		Image[] imageList;
		AppConfig config;
		string UnusedTxt;
		string NewTxt;
		string ModifTxt;
		string ChangedValueTxt;
		string IncorrectValueTxt;
		string EmptyValueTxt;
		string InitDiffValueTxt;

		public ParamForm(AppConfig config)
		{
			this.config = config;

			var asm = Assembly.GetExecutingAssembly();
			UnusedTxt = InForum.Resources.Text.GetLocal(asm, "Unused");
			NewTxt = InForum.Resources.Text.GetLocal(asm, "PrmNew");
			ModifTxt = InForum.Resources.Text.GetLocal(asm, "PrmModified");
			ChangedValueTxt = InForum.Resources.Text.GetLocal(asm, "PrmChangedVal");
			IncorrectValueTxt = InForum.Resources.Text.GetLocal(asm, "PrmIncorrectVal");
			EmptyValueTxt = InForum.Resources.Text.GetLocal(asm, "PrmEmptyVal");
			InitDiffValueTxt = InForum.Resources.Text.GetLocal(asm, "PrmInitDiffVal");

			Icon = Graphic.GetLocalIcon16(asm, "nature.ico");
			Text = InForum.Resources.Text.GetLocal(asm, "EditParam");
			MinimizeBox = false;
			BackColor = Color.White;
			ClientSize = new Size(600, 520);
			MinimumSize = new Size(600, 400);
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			boldFont = new Font("Segoe UI Semibold", 13, FontStyle.Regular, GraphicsUnit.Pixel);

			// Indexed by input-method codes, by DataType and by slot 4 for folders in
			// lstParams_DrawItem; slots 5 and 6 are never loaded.
			imageList = new Image[10];
			imageList[0] = Graphic.GetLocalImage(asm, "text.png");
			imageList[1] = Graphic.GetLocalImage(asm, "radiobuttonBW.png");
			imageList[2] = Graphic.GetLocalImage(asm, "checkbox.png");
			imageList[3] = Graphic.GetLocalImage(asm, "editedField.png");
			imageList[4] = Graphic.GetLocalImage(asm, "closed.png");
			imageList[7] = Graphic.GetLocalImage(asm, "numerical.png");
			imageList[8] = Graphic.GetLocalImage(asm, "date.png");
			imageList[9] = Graphic.GetLocalImage(asm, "filePicker.png");


			Label lblLogo = new Label();
			lblLogo.ImageAlign = ContentAlignment.TopCenter;
			lblLogo.Image = Graphic.GetLocalImage(asm, "logo.png");
			lblLogo.Anchor = AnchorStyles.Top;
			lblLogo.SetBounds(188, 2, 242, 68);
			Controls.Add(lblLogo);

			// Edit and Delete must stay at positions 3 and 4 because context_Opening toggles them
			// by index; Insert, Ctrl+Enter and Delete reach the same handlers from the keyboard.
			ContextMenuStrip ctx = new ContextMenuStrip();
			ctx.Items.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(asm, "ParamAdd"), Graphic.GetLocalImage(asm, "add.png"), AddBtn_Click, Keys.Insert));
			ctx.Items.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(asm, "ParamAddFolder"), null, AddFolder_Click));
			ctx.Items.Add(new ToolStripSeparator());
			ctx.Items.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(asm, "ParamEdit"), Graphic.GetLocalImage(asm, "Edit.png"), editBtn_Click, Keys.Control | Keys.Enter));
			ctx.Items.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(asm, "ParamDel"), Graphic.GetLocalImage(asm, "delete.png"), DelBtn_Click, Keys.Delete));
			ctx.Opening += context_Opening;

			lstParams = new ConfigTree();
			lstParams.AllowDrop = true;
			lstParams.ShowRoot = false;
			lstParams.DrawLines = true;
			lstParams.Indent = 16;
			lstParams.RowSize = 38;
			lstParams.ExpandedTime = int.MaxValue;
			lstParams.InternalDragDrop = true;
			lstParams.DragDropTopCombineSize = 20;
			lstParams.DragDropBottomCombineSize = 20;
			lstParams.DrawItem += lstParams_DrawItem;
			lstParams.BorderColor = Color.Silver;
			// Double-click reuses the Edit handler, which opens FolderEditor for folders and
			// ParameterItemEditor for parameters.
			lstParams.DoubleClick += editBtn_Click;
			lstParams.NoElementsText = InForum.Resources.Text.GetLocal(asm, "ParamEmpty");
			lstParams.Anchor = AnchorStyles.Right | AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom;
			lstParams.ContextMenuStrip = ctx;
			lstParams.SetBounds(-1, 85, 602, 375);
			Controls.Add(lstParams);

			Button btnSave = new Button();
			btnSave.Text = InForum.Resources.Text.Get("Save");
			btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			// Save writes the file but leaves the dialog open; only Close, through
			// DialogResult.Cancel, ends it, and that runs OnClosing.
			btnSave.Click += btnSave_Click;
			btnSave.SetBounds(390, 475, 98, 30);
			Controls.Add(btnSave);

			Button btnClose = new Button();
			btnClose.Text = InForum.Resources.Text.Get("Close");
			btnClose.DialogResult = DialogResult.Cancel;
			btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnClose.SetBounds(490, 475, 98, 30);
			Controls.Add(btnClose);
		}

		/// <summary>
		/// Parameters are grouped by comparing each Folder with the previous one, so only
		/// consecutive runs share a folder item: folders A, A, null, A give folder A with two
		/// items, a root item, then a second folder A.
		/// </summary>
		internal static void EditParameterConfig(AppConfig config)
		{
			ParamForm prm = new ParamForm(config);
			prm.lstParams.Root = new TreeItem();

			string folder = null;
			TreeItem iFolder = prm.lstParams.Root;
			foreach (ParameterConfig p in config.Parameters)
			{
				if (folder != p.Folder)
				{
					// A null Folder at the start equals the initial null and goes to the root
					// without entering this branch; an empty string enters it and also lands at
					// the root.
					if (string.IsNullOrEmpty(folder = p.Folder))
						iFolder = prm.lstParams.Root;
					else
						iFolder = prm.lstParams.Root.AddLast(new TreeItem(p.Folder, 1) { Expanded = true });
				}

				iFolder.AddLast(new ParameterItem(p));
			}

			prm.ShowDialog();
			prm.Dispose();
		}

		private void context_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Enables Edit and Delete (index 3 and 4) only when a node is selected and that node is
			// not hidden.
			lstParams.ContextMenuStrip.Items[4].Enabled = lstParams.ContextMenuStrip.Items[3].Enabled = lstParams.CurrentNode != null && !lstParams.CurrentNode.Hidden;
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			SaveParameters(config);
		}

		/// <summary>
		/// A null value removes the attribute instead of writing it, so optional fields such as
		/// StartValue or Hidden are simply omitted from the element.
		/// </summary>
		private void ChangeValue(XmlNode root, string attribName, string value)
		{
			// get the attribute
			XmlAttribute xmlAttribute = root.Attributes[attribName];

			// check if the attribute doesnt exist
			if (xmlAttribute == null)
			{
				// create the attribute
				xmlAttribute = root.Attributes.Append(root.OwnerDocument.CreateAttribute(attribName));
			}

			if (value == null)
			{
				root.Attributes.Remove(xmlAttribute);
				return;
			}

			xmlAttribute.Value = value;
		}

		void SaveParameters(AppConfig config)
		{
			try
			{
				string filePath = Application.ExecutablePath;
				// Prefers ReportingPlusHost.config in the current directory; otherwise drops the
				// last four characters of the executable path, so Host.exe becomes Host.config.
				filePath = File.Exists(@".\ReportingPlusHost.config") ? @".\ReportingPlusHost.config" : filePath.Substring(0, filePath.Length - 4) + ".config";

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(filePath);
				XmlNode nodeParameters = xmlDoc.SelectSingleNode(@"configuration//applicationSettings//Parameters");
				// Without a Parameters element nothing is cleared or written, and the method
				// returns before the final Refresh.
				if (nodeParameters == null)
					return;

				// RemoveAll also strips the element's attributes; both the element and
				// config.Parameters are refilled in tree order, so drag-and-drop moves decide the
				// saved order.
				nodeParameters.RemoveAll();
				config.Parameters.Clear();

				TreeItem it = lstParams.Root;
				var parentNode = nodeParameters;
				while ((it = it.NextSibling) != null)
				{
					// Folder items are created with ImageIndex 1; each one opens a new Folder
					// element carrying its text as Description.
					if (it.ImageIndex > 0)
					{ // Folder
						// Parameters that follow are nested in this Folder element until a
						// root-level parameter resets parentNode.
						parentNode = nodeParameters.AppendChild(nodeParameters.OwnerDocument.CreateElement("Folder"));
						ChangeValue(parentNode, "Description", it.Text);
						continue;
					}

					ParameterConfig pc = (it as ParameterItem).Parameter;
					// Hidden items are the ones Delete marked, and a parameter without a Name is
					// dropped; both vanish from the file and from config.Parameters.
					if (it.Hidden || string.IsNullOrEmpty(pc.Name))
						continue;

					// A parameter directly under the root closes any open folder, so it and later
					// root parameters go to the Parameters element itself.
					if (it.Parent == lstParams.Root) parentNode = nodeParameters;
					XmlNode n = nodeParameters.OwnerDocument.CreateElement("Parameter");
					ChangeValue(n, "Name", pc.Name);
					ChangeValue(n, "Description", pc.Description);
					ChangeValue(n, "Type", pc.DataType.ToString());
					ChangeValue(n, "StartValue", pc.UIValue);
					ChangeValue(n, "Hidden", pc.Hidden);
					ChangeValue(n, "MultiValue", pc.InputMethod.ToString());
					if (! string.IsNullOrEmpty(pc.Source))
						n.InnerText = pc.Source;
					parentNode.AppendChild(n);

					// Folder is taken from the tree parent, so moves between folders are saved; a
					// parent with null or empty text gives null.
					pc.Folder = string.IsNullOrEmpty(it.Parent.Text) ? null : it.Parent.Text;
					// With IsChanged cleared, a later OnClosing finds no USER_MODIF or NEW bits
					// and does not prompt.
					pc.IsChanged = 0;
					config.Parameters.Add(pc);
				}

				HelperLibrary.SaveXmlDocument(xmlDoc, filePath);
			}
			catch (Exception ex)
			{
				// Load, XPath and write failures are shown in a message box instead of
				// propagating; the tree is still refreshed afterwards.
				MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			lstParams.Refresh();
		}

		private void AddBtn_Click(object sender, EventArgs e)
		{
			ParameterItem li = new ParameterItem(new ParameterConfig(config));
			// The new parameter is appended at the root and flagged NEW only when the editor
			// returns OK; a cancelled editor adds nothing.
			if (ParameterItemEditor.Show(li) == DialogResult.OK)
			{
				li.Parameter.IsChanged = ParameterFlag.NEW;
				lstParams.Root.AddLast(li);
				lstParams.Refresh();
			}
		}

		private void AddFolder_Click(object sender, EventArgs e)
		{
			// A selected node inside a folder is ignored, so the new folder always lands at the
			// top level: inserted relative to a selected top-level node, or appended at the end.
			TreeItem li = lstParams.CurrentNode;
			if (li != null && li.Parent != lstParams.Root)
				li = null;

			var newItem = new TreeItem("New folder", 1);
			lstParams.CurrentNode = (li == null) ? lstParams.Root.AddLast(newItem) : li.Insert(newItem);
			// Refresh is called here only when EnforceVisible returns false.
			if (! lstParams.EnforceVisible(newItem)) lstParams.Refresh();
		}

		private void editBtn_Click(object sender, EventArgs e)
		{
			ParameterItem li = lstParams.CurrentNode as ParameterItem;
			if (li == null)
				FolderEditor.Show(lstParams.CurrentNode);
			else
			{
				// OR keeps existing bits such as NEW or INCORRECT while adding USER_MODIF, which
				// OnClosing checks.
				if (ParameterItemEditor.Show(li) == DialogResult.OK)
					li.Parameter.IsChanged |= ParameterFlag.USER_MODIF;
			}

			lstParams.Refresh();
		}

		private void DelBtn_Click(object sender, EventArgs e)
		{
			var asm = Assembly.GetExecutingAssembly();

			ParameterItem li = lstParams.CurrentNode as ParameterItem;
			// A node that is not a ParameterItem is a folder; after confirmation its children are
			// moved out with their Folder cleared, then the folder node is removed.
			if (li == null)
			{
				if (lstParams.CurrentNode == null)
					return;

				if (MessageBox.Show(InForum.Resources.Text.GetLocal(asm, "PrmFolderDelete"), InForum.Resources.Text.GetLocal(asm, "Delete"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) != DialogResult.Yes)
					return;

				// Walks the children backwards and reads PreviousNode before Insert, because
				// Insert moves the node and changes its links.
				var curChild = lstParams.CurrentNode.Child == null ? null : lstParams.CurrentNode.Child.LastNode;
				while (curChild != null)
				{
					ParameterItem it = curChild as ParameterItem;
					if (it != null) it.Parameter.Folder = null;
					curChild = curChild.PreviousNode;

					lstParams.CurrentNode.Insert(it);
				}

				lstParams.CurrentNode.Remove();
				lstParams.Refresh();
				return;
			}

			// A parameter is hidden, not unlinked: SaveParameters skips hidden items and
			// context_Opening disables Edit and Delete for them. The prompt depends on UsedBy,
			// with the count passed to the DelUsed text; No and Cancel both keep the item.
			DialogResult res = DialogResult.Yes;
			if (li.Parameter.UsedBy > 0)
				res = MessageBox.Show(InForum.Resources.Text.GetLocal(asm, "DelUsed", li.Parameter.UsedBy), InForum.Resources.Text.GetLocal(asm, "Delete"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			else
				res = MessageBox.Show(InForum.Resources.Text.GetLocal(asm, "DelUnused"), InForum.Resources.Text.GetLocal(asm, "Delete"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

			if (res == DialogResult.Yes)
			{
				lstParams.CurrentNode.Hidden = true;
				lstParams.Refresh();
			}
		}

		/// <summary>
		/// Releases the context menu and the bold font created in the constructor.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				lstParams.ContextMenuStrip.Dispose();
				boldFont.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Folders get the scaled folder icon and bold text; parameters get an input-method icon, a
		/// data-type icon, description over name, and right-aligned status texts.
		/// </summary>
		private bool lstParams_DrawItem(Graphics graphics, TreeItem item, int X, int Y)
		{
			if (item.Selected)
			{
				// The selection fill spans the form's Width starting at X.
				graphics.FillRectangle(Brushes.LightGray, X, Y, Width, lstParams.RowSize);
			}

			if (! (item is ParameterItem))
			{
				graphics.DrawImage(imageList[4], new Rectangle(X, Y, 34, 34));
				graphics.DrawString(item.Text, boldFont, Brushes.Black, X + 36, Y + 9);
				return true;
			}

			ParameterConfig param = ((ParameterItem)item).Parameter;
			// Indicator line
			graphics.DrawImageUnscaled(imageList[param.InputMethod == ParameterConfig.INPUT_SINGLE_ITEM ? 1 : param.InputMethod == ParameterConfig.INPUT_MULTI_ITEMS ? 2 : param.InputMethod == ParameterConfig.INPUT_FILE ? 9 : 3], X + 1, Y + 3);
			// DataType is used directly as the index into imageList.
			graphics.DrawImageUnscaled(imageList[param.DataType], X + 32, Y + 3);
			// A Hidden value of "1" draws the description, and later the name, in silver.
			graphics.DrawString(param.Description, boldFont, param.Hidden == "1" ? Brushes.Silver : Brushes.Black, X + 66, Y + 2);


			// Message
			string message = string.Empty;
			if ((param.IsChanged & ParameterFlag.NO_VALUE) != 0) message += EmptyValueTxt;
			if ((param.IsChanged & ParameterFlag.INIT_MODIF) != 0) message += InitDiffValueTxt;
			if (param.UsedBy == 0)
				message += UnusedTxt;

			if (message.Length > 0)
			{
				// The measured width plus 16 pixels of margin sets the right-aligned start: a
				// 120-pixel message in a 600-pixel list starts at x 464.
				int width = TextRenderer.MeasureText(message, boldFont).Width + 16;
				graphics.DrawString(message, boldFont, Brushes.RoyalBlue, lstParams.Width - width, Y + 2);
			}

			graphics.DrawString(param.Name, Font, param.Hidden == "1" ? Brushes.Silver : Brushes.DimGray, X + 66, Y + 22);
			// Any set bit enters this block, including NO_VALUE or INIT_MODIF alone, even when
			// none of its four texts apply.
			if (param.IsChanged != 0)
			{
				message = string.Empty;
				if ((param.IsChanged & ParameterFlag.INCORRECT) != 0) message += IncorrectValueTxt;
				if ((param.IsChanged & ParameterFlag.NEW_VALUE) != 0) message += ChangedValueTxt;
				if ((param.IsChanged & ParameterFlag.USER_MODIF) != 0) message += ModifTxt;
				if ((param.IsChanged & ParameterFlag.NEW) != 0) message += NewTxt;
				int width = TextRenderer.MeasureText(message, boldFont).Width + 16;
				graphics.DrawString(message, boldFont, Brushes.Tomato, lstParams.Width - width, Y + 19);
			}

			return true;
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// Only USER_MODIF and NEW are collected, so status bits such as NEW_VALUE, folder
			// edits and hidden items do not by themselves trigger the prompt.
			int mod = 0;
			// NextSibling walks the whole tree, so parameters inside folders are inspected too.
			for (TreeItem it = lstParams.Root.Child; it != null; it=it.NextSibling)
			{
				ParameterItem paramItem = it as ParameterItem;
				if (paramItem != null)
					mod |= paramItem.Parameter.IsChanged & (ParameterFlag.USER_MODIF | ParameterFlag.NEW);
			}

			var res = DialogResult.No;
			if (mod > 0)
				res = MessageBox.Show(InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(), "PrmQuest"), InForum.Resources.Text.Get("Save"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

			if (res == DialogResult.Yes)
				SaveParameters(config);
			else if (res == DialogResult.Cancel)
				e.Cancel = true;
			
			base.OnClosing(e);
		}
	}

	class ConfigTree : TreeControl
	{
		/// <summary>
		/// The combine zones are 20 pixels over items with ImageIndex 0 and 10 otherwise, set
		/// before base.OnDragOver runs; afterwards the folder rules below can veto the base result.
		/// </summary>
		protected override void OnDragOver(DragEventArgs e)
		{
			Point p = PointToClient(new Point(e.X, e.Y));
			TreeItem item = GetItem(p.X, p.Y);
			DragDropTopCombineSize = (item != null && item.ImageIndex == 0) ? 20 : 10;
			DragDropBottomCombineSize = (item != null && item.ImageIndex == 0) ? 20 : 10;

			base.OnDragOver(e);
			// With no item under the cursor or no current node, the base result stands.
			if (item == null || CurrentNode == null)
				return;

			if (CurrentNode.ImageIndex > 0 && item.Parent != Root)
			{ // Folder must stay in the first level
				e.Effect = DragDropEffects.None;
				return;
			}

			// A folder dropped into another folder (drop method Children) is refused.
			if (CurrentNode.ImageIndex > 0 && DragDropMethod == InternalDropResult.Children && item.ImageIndex > 0)
			{
				e.Effect = DragDropEffects.None;
				return;
			}
		}
	}

	/// <summary>
	/// Bit values combined in ParameterConfig.IsChanged; this form sets only USER_MODIF and NEW,
	/// reads the others for display, and SaveParameters clears them all.
	/// </summary>
	class ParameterFlag
	{
		internal const int USER_MODIF = 1;
		internal const int NEW = 2;
		internal const int NEW_VALUE = 8;
		internal const int INCORRECT = 16;
		internal const int NO_VALUE = 32;
		internal const int INIT_MODIF = 64;
	}

	/// <summary>
	/// Sets no text of its own; lstParams_DrawItem draws from Parameter, and SaveParameters reads
	/// it back through the same field.
	/// </summary>
	class ParameterItem : TreeItem
	{
		internal ParameterConfig Parameter;

		internal ParameterItem(ParameterConfig parameter)
		{
			Parameter = parameter;
		}
	}

	/// <summary>
	/// AcceptButton and CancelButton map Enter and Escape to OK and Cancel.
	/// </summary>
	class FolderEditor : Form
	{
		TextBox txtDescription;

		FolderEditor()
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			ShowIcon = false;
			Text = InForum.Resources.Text.GetLocal(asm, "PrmTitle");
			MinimizeBox = MaximizeBox = false;
			BackColor = Color.White;
			ClientSize = new Size(438, 216);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;

			Font font = new Font("Segoe UI Semibold", 13, FontStyle.Regular, GraphicsUnit.Pixel);

			Label lbl = new Label();
			lbl.ImageAlign = ContentAlignment.TopCenter;
			lbl.Image = Graphic.GetLocalImage(asm, "logo.png");
			lbl.Anchor = AnchorStyles.Top;
			lbl.SetBounds(88, 2, 242, 68);
			Controls.Add(lbl);

			Label lblDet = new Label { AutoSize = true };
			lblDet.Text = InForum.Resources.Text.GetLocal(asm, "PrmDesc");
			lblDet.SetBounds(16, 96, 10, 16);
			Controls.Add(lblDet);

			txtDescription = new TextBox();
			txtDescription.Font = font;
			txtDescription.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
			txtDescription.SetBounds(17, 112, 400, 20);
			Controls.Add(txtDescription);

			Button btn = new Button();
			btn.Text = InForum.Resources.Text.GetLocal(asm, "OK");
			btn.DialogResult = DialogResult.OK;
			btn.BackColor = Color.WhiteSmoke;
			btn.Anchor = AnchorStyles.Bottom;
			btn.SetBounds( 120, 160, 98, 30);
			Controls.Add(btn);
			AcceptButton = btn;

			btn = new Button();
			btn.Text = InForum.Resources.Text.GetLocal(asm, "Cancel");
			btn.DialogResult = DialogResult.Cancel;
			btn.BackColor = Color.WhiteSmoke;
			btn.Anchor = AnchorStyles.Bottom;
			btn.SetBounds(222, 160, 98, 30);
			Controls.Add(btn);
			CancelButton = btn;
		}

		/// <summary>
		/// Does nothing for a null item, and the text is copied back only on OK; the text box's
		/// font is created per dialog and disposed here, since nothing else owns it.
		/// </summary>
		internal static void Show(TreeItem item)
		{
			if (item != null)
			{
				FolderEditor form = new FolderEditor();
				form.txtDescription.Text = item.Text;
				form.txtDescription.SelectAll();
				if (form.ShowDialog() == DialogResult.OK)
					item.Text = form.txtDescription.Text;

				form.txtDescription.Font.Dispose();
				form.Dispose();
			}
		}
	}
}
