/*
 * Dialog for choosing a connection type and editing the given ConnectionConfig through a panel
 * built for that type. Choosing a type replaces the panel and resizes the form around it. OK calls
 * the panel's ApplyToConfig, then writes the config's fields into the Connection, String, Number
 * and Date elements of the application config file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using DomData.Controls;
using InForum.Document.Template.ExternalDataSpace;
using InForum.Resources;

namespace ReportingPlusHost
{
	public class DBConfig : Form
	{
		private ConnectionConfig config;
		private ComboBox cmbType;
		private DataBaseConfig dbConfig;
		private Button btnOK;
		private Button btnCancel;

		internal DBConfig(ConnectionConfig config)
		{
			Assembly exe = Assembly.GetExecutingAssembly();

			this.config = config;
			BackColor = Color.White;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = InForum.Resources.Text.GetLocal(exe, "DBConfig");
			ClientSize = new Size(408, 427);

			var logo = new Label()
			{
				ImageAlign = ContentAlignment.TopCenter,
				Image = Graphic.GetLocalImage(exe, "logo.png")
			};

			logo.SetBounds(32, 9, 342, 68);
			Controls.Add(logo);

			var lblType = new Label();
			lblType.SetBounds(28, 90, 160, 13);
			lblType.Text = InForum.Resources.Text.GetLocal(exe, "DBType");

			cmbType = new ComboBox();
			cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbType.SetBounds(30, 106, 350, 21);
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(exe, "DBNone"));
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(exe, "DBSql"));
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(exe, "DBOracle"));
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(exe, "SAPSystem"));
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(exe, "ODBCSource"));
			cmbType.SelectedIndexChanged += cmbType_SelectedIndexChanged;

			Controls.Add(lblType);
			Controls.Add(cmbType);

			btnOK = new Button() { DialogResult = DialogResult.OK, BackColor = Color.WhiteSmoke };
			btnOK.SetBounds(108, 374, 90, 30);
			btnOK.Text = InForum.Resources.Text.GetLocal(exe, "OK");
			btnOK.Click += btnOK_Click;
			Controls.Add(btnOK);

			btnCancel = new Button() { DialogResult = DialogResult.Cancel, BackColor = Color.WhiteSmoke };
			btnCancel.SetBounds(202, 374, 90, 30);
			btnCancel.Text = InForum.Resources.Text.GetLocal(exe, "Cancel");
			Controls.Add(btnCancel);

			CancelButton = btnCancel;

			// Maps the stored type to a combo entry. A database server containing (SERVICE_NAME=
			// after its first character picks entry 2, and other databases entry 1. An empty
			// server or an unlisted type stays at 0.
			int index = 0;

			if(
				(config != null) &&
				!string.IsNullOrEmpty(config.Server))
			{
				switch(config.ConnectionType)
				{
					case (int)ExternalSource.SourceType.Database:
					{
						index =
							(config.Server.IndexOf("(SERVICE_NAME=", StringComparison.OrdinalIgnoreCase) > 0) ?
							2 : 1;

						break;
					}
					case (int)ExternalSource.SourceType.SAP:
					{
						index = 3;
						break;
					}
					case (int)ExternalSource.SourceType.ODBC:
					{
						index = 4;
						break;
					}
				}
			}

			// Set last because the SelectedIndexChanged it raises calls SetDBType, which moves
			// btnOK and btnCancel and so needs them created. Moving from the initial -1 to 0 still
			// raises the event.
			cmbType.SelectedIndex = index;
		}

		/// <summary>
		/// Each panel is built on the config object the dialog was given, which SaveToXml later
		/// reads. With a 200-pixel panel at y=138, the client area becomes 404 high and the buttons
		/// sit at y=356, leaving 18 pixels above and below them.
		/// </summary>
		private void SetDBType(int index)
		{
			if(dbConfig != null)
			{
				dbConfig.Dispose();
				Controls.Remove(dbConfig);
				dbConfig = null;
			}

			switch(index)
			{
				case 1:	// SQL Server
				case 2:	// Oracle
				{
					dbConfig = new SQLDataBase(config, index);
					break;
				}
				case 3:	// SAP System
				{
					dbConfig = new SAPSystem(config);
					break;
				}
				case 4:	// ODBC source
				{
					dbConfig = new ODBCSource(config);
					break;
				}
				default:
				{
					dbConfig = new DataBaseConfig(config);
					break;
				}
			}

			var panelHeight = dbConfig.Height;
			dbConfig.SetBounds(30, 138, 0, 0, BoundsSpecified.Location);
			Controls.Add(dbConfig);

			ClientSize = new Size
			(
				ClientSize.Width,
				panelHeight + 204
			);

			btnOK.SetBounds(108, panelHeight + 156, 0, 0, BoundsSpecified.Location);
			btnCancel.SetBounds(202, panelHeight + 156, 0, 0, BoundsSpecified.Location);
		}

		private void cmbType_SelectedIndexChanged(object sender, EventArgs e)
		{
			SetDBType(cmbType.SelectedIndex);
		}

		/// <summary>
		/// Creates the attribute when it is missing and removes it when value is null, so a null
		/// setting deletes the attribute from the file.
		/// </summary>
		private void ChangeValue(XmlNode root, string attribName, string value)
		{
			XmlAttribute attrib = root.Attributes[attribName];

			if(attrib == null)
				attrib = root.Attributes.Append(root.OwnerDocument.CreateAttribute(attribName));

			if(value == null)
			{
				root.Attributes.Remove(attrib);
				return;
			}

			attrib.Value = value;
		}

		/// <summary>
		/// Resolves the same file as a full AppConfig load, but starting from the executable path.
		/// Any of the four elements missing from the file is left unchanged.
		/// </summary>
		private void SaveToXml()
		{
			string configFile = Application.ExecutablePath;
			configFile = File.Exists(".\\ReportingPlusHost.config") ? ".\\ReportingPlusHost.config" : configFile.Substring(0, configFile.Length - 4) + ".config";
			var doc = new XmlDocument();
			doc.Load(configFile);
			XmlNode docNode;

			docNode = doc.SelectSingleNode("configuration//applicationSettings//Connection");
			if(docNode != null)
			{
				ChangeValue(docNode, "Type", config.ConnectionType.ToString());
				ChangeValue(docNode, "Server", config.Server);
				ChangeValue(docNode, "User", config.User);
				ChangeValue(docNode, "Password", config.Password);
			}

			docNode = doc.SelectSingleNode("configuration//applicationSettings//String");
			if(docNode != null)
			{
				ChangeValue(docNode, "Prefix", config.StringPrefix);
				ChangeValue(docNode, "Sufix", config.StringSufix);
			}
			docNode = doc.SelectSingleNode("configuration//applicationSettings//Number");
			if(docNode != null)
			{
				ChangeValue(docNode, "Prefix", config.NumberPrefix);
				ChangeValue(docNode, "Sufix", config.NumberSufix);
			}
			docNode = doc.SelectSingleNode("configuration//applicationSettings//Date");
			if(docNode != null)
			{
				ChangeValue(docNode, "Prefix", config.DatePrefix);
				ChangeValue(docNode, "Sufix", config.DateSufix);
			}

			HelperLibrary.SaveXmlDocument(doc, configFile);
		}

		/// <summary>
		/// The button's DialogResult closes the dialog after this handler returns.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			if(dbConfig == null)
				return;

			dbConfig.ApplyToConfig();
			SaveToXml();
		}
	}
}
