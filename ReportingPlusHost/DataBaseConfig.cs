/*
 * Settings panels, each a GroupBox, let the user edit a ConnectionConfig for an ODBC source or an
 * SAP system. Each subclass builds its controls in its constructor and then calls SetToControls,
 * which parses config.Server back into those controls. ApplyToConfig does the reverse through
 * CreateConnectString. The stored strings can hold {USER} and {PASSWORD} placeholders, which the
 * Test button fills from the text boxes before passing the string to the shared TestResult. The
 * base class holds the config reference that all three classes read or write.
 */
using DomData.Controls;
using InForum.Document.Template.ExternalDataSpace;
using InForum.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ReportingPlusHost
{
	/// <summary>
	/// Edits an ODBC connection: either a named DSN with extra options, or, with no DSN, a file
	/// path whose extension picks an installed driver. It also holds the quote prefixes and
	/// suffixes stored for strings, numbers and dates.
	/// </summary>
	class ODBCSource : DataBaseConfig
	{
		ComboBox cmbODBC;
		ComboBox cmbAuthentication;
		TextBox txtOptions;
		TextBox txtUser;
		TextBox txtPassword;
		TextBox strPref;
		TextBox strSuff;
		TextBox numPref;
		TextBox numSuff;
		TextBox datPref;
		TextBox datSuff;
		GroupBox grpUser;
		GroupBox grpPrefix;
		Button btnTest;

		/// <summary>
		/// Controls are created and placed first. GetDataSourceNames then fills the DSN list, and
		/// SetToControls loads the config last, so the loaded DSN text and the authentication
		/// handler find every control in place.
		/// </summary>
		internal ODBCSource(ConnectionConfig config) : base(config)
		{
			Assembly asb = Assembly.GetExecutingAssembly();
			Text = InForum.Resources.Text.GetLocal(asb, "Settings");

			Size = new System.Drawing.Size(350, 336);
			Label lblODBC = new Label();
			lblODBC.SetBounds(18, 23, 80, 14);
			lblODBC.Text = InForum.Resources.Text.GetLocal(asb, "ODBC");
			cmbODBC = new ComboBox();
			cmbODBC.SetBounds(100, 20, 220, 20);

			Label lblOptions = new Label();
			lblOptions.SetBounds(18, 56, 80, 13);
			lblOptions.Text = InForum.Resources.Text.GetLocal(asb, "Options");
			txtOptions = new TextBox();
			txtOptions.SetBounds(100, 52, 220, 20);

			Label lblLogin = new Label();
			lblLogin.SetBounds(18, 87, 80, 13);
			lblLogin.Text = InForum.Resources.Text.GetLocal(asb, "LoginPrompt");
			cmbAuthentication = new ComboBox();
			cmbAuthentication.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbAuthentication.Items.Add(InForum.Resources.Text.GetLocal(asb, "WinAuthentication"));
			cmbAuthentication.Items.Add(InForum.Resources.Text.GetLocal(asb, "DBAutentication"));
			cmbAuthentication.SetBounds(100, 84, 220, 20);
			cmbAuthentication.SelectedIndexChanged += cmbAuthentication_SelectedIndexChanged;

			grpUser = new GroupBox();
			grpUser.Controls.Add(txtPassword);
			grpUser.SetBounds(13, 107, 320, 81);
			Label lbl = new Label();
			lbl.SetBounds(8, 20, 80, 13);
			lbl.Text = InForum.Resources.Text.GetLocal(asb, "User");
			txtUser = new TextBox();
			txtUser.SetBounds(88, 17, 220, 20);
			grpUser.Controls.Add(lbl);
			grpUser.Controls.Add(txtUser);
			lbl = new Label();
			lbl.SetBounds(8, 50, 80, 13);
			lbl.Text = InForum.Resources.Text.GetLocal(asb, "Password");
			txtPassword = new TextBox();
			txtPassword.SetBounds(88, 47, 220, 20);
			txtPassword.PasswordChar = '#';
			grpUser.Controls.Add(lbl);
			grpUser.Controls.Add(txtPassword);

			btnTest = new Button() { BackColor = System.Drawing.Color.WhiteSmoke };
			btnTest.SetBounds(240, 193, 80, 25);
			btnTest.Text = InForum.Resources.Text.GetLocal(asb, "Test");
			btnTest.Click += btnTest_Click;

			grpPrefix = new GroupBox() { Text = InForum.Resources.Text.GetLocal(asb, "PrefSuff") };
			// The prefix group fills the rest of the panel: Height is 336 from the Size set above,
			// so the group is 336 - 220 = 116 pixels tall.
			grpPrefix.SetBounds(0, 220, 350, Height - 220);

			Label lblString = new Label() { Text = InForum.Resources.Text.GetLocal(asb, "PSString") };
			lblString.SetBounds(15, 24, 90, 16);
			strPref = new TextBox();
			strPref.SetBounds(105, 21, 100, 20);
			strSuff = new TextBox();
			strSuff.SetBounds(220, 21, 100, 20);
			grpPrefix.Controls.Add(lblString);

			lblString = new Label() { Text = InForum.Resources.Text.GetLocal(asb, "PSNumber") };
			lblString.SetBounds(15, 54, 90, 16);
			numPref = new TextBox();
			numPref.SetBounds(105, 51, 100, 20);
			numSuff = new TextBox();
			numSuff.SetBounds(220, 51, 100, 20);
			grpPrefix.Controls.Add(lblString);

			lblString = new Label() { Text = InForum.Resources.Text.GetLocal(asb, "PSDate") };
			lblString.SetBounds(15, 84, 90, 16);
			datPref = new TextBox();
			datPref.SetBounds(105, 81, 100, 20);
			datSuff = new TextBox();
			datSuff.SetBounds(220, 81, 100, 20);
			grpPrefix.Controls.Add(lblString);

			grpPrefix.Controls.AddRange(new Control[] { strPref, strSuff, numPref, numSuff, datPref, datSuff });

			Controls.AddRange(new Control[] { lblODBC, cmbODBC, lblOptions, txtOptions, lblLogin, cmbAuthentication, grpUser, btnTest, grpPrefix });

			GetDataSourceNames();
			SetToControls();
		}

		/// <summary>
		/// Installed driver names, read from the registry the first time CreateConnectString needs
		/// a driver for a file path; the field stays null until then.
		/// </summary>
		List<string> driverList;

		///HKEY_LOCAL_MACHINE\Software\ODBC\ODBCINST.INI\
		private void GetDataDrivers()
		{
			// Starts a fresh list, then keeps machine ODBCINST.INI subkey names that hold a file
			// pattern; any registry error is swallowed and leaves the list as far as it got,
			// possibly empty.
			driverList = new List<string>();
			try
			{
				RegistryKey ODBCINST = Registry.LocalMachine.OpenSubKey("Software\\ODBC\\ODBCINST.INI");
				foreach (string sn in ODBCINST.GetSubKeyNames())
				{
					// IndexOf > 0 skips names without an asterisk and names that begin with one.
					if (sn.IndexOf('*') > 0)
					{
						driverList.Add(sn);
					}
				}
				ODBCINST.Close();
			}
			catch { }
		}
		/// <summary>
		/// Runs once: a list that already has items means it ran before.
		/// </summary>
		private void GetDataSourceNames()
		{
			if (cmbODBC.Items.Count > 0)
			{
				return;
			}
			Cursor = Cursors.WaitCursor;
			// The set holds both names to leave out and names already shown, so each DSN is
			// offered once even when both hives list it.
			HashSet<string> list = new HashSet<string>();
			//ODBC.INI
			try
			{
				// User ODBC.INI subkeys that have subkeys of their own go into the set only, so
				// they are never offered. If the key is missing, the loop throws and the error is
				// swallowed.
				RegistryKey ODBCINI = Registry.CurrentUser.OpenSubKey("Software\\ODBC\\ODBC.INI");
				foreach (string sn in ODBCINI.GetSubKeyNames())
				{
					RegistryKey key = ODBCINI.OpenSubKey(sn);
					if (key != null && key.SubKeyCount > 0)
					{
						list.Add(sn);
					}
					if (key != null)
						key.Close();
				}
				ODBCINI.Close();
			}
			catch { }
			//DSN
			for (int i = 0; i < 2; i++)
			{
				// Pass 0 reads the current user hive and pass 1 the local machine hive; each value
				// name under ODBC Data Sources is taken as a DSN.
				RegistryKey ODBCDatasource = (i == 0 ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey("Software\\ODBC\\ODBC.INI\\ODBC Data Sources");
				if (ODBCDatasource != null)
				{
					try
					{
						foreach (string dsn in ODBCDatasource.GetValueNames())
						{
							if (!list.Contains(dsn))
							{
								cmbODBC.Items.Add(dsn);
								list.Add(dsn);
							}
						}
					}
					catch { }
					ODBCDatasource.Close();
				}
			}

			// Sorting is switched on after filling, which reorders the items added above.
			cmbODBC.Sorted = true;
			Cursor = Cursors.Default;
		}

		/// <summary>
		/// Splits config.Server on both ';' and '=', so keys and values alternate. For
		/// "Driver={X};DBQ=C:\a.mdb;Trusted_Connection=yes;" the parts are Driver, {X}, DBQ,
		/// C:\a.mdb, Trusted_Connection, yes and an empty last entry. The default case first
		/// appends "Driver={X};" to the options, then DBQ, with no DSN, replaces the options with
		/// the path.
		/// </summary>
		private void SetToControls()
		{
			if (config == null || config.Server == null)
			{
				return;
			}
			string[] parts = config.Server.Split(new char[] { ';', '=' });
			// Index 0 is set before parsing so the authentication box always has a selection; it
			// is overwritten from config.User after the loop.
			cmbAuthentication.SelectedIndex = 0;
			for (int i = 0; i < parts.Length; i++)
			{
				switch (parts[i])
				{
					case "DSN":
						cmbODBC.Text = parts[++i];
						break;
					case "DBQ":
						// Without a DSN the path is the whole options box; beside a DSN it is one option.
						txtOptions.Text = cmbODBC.Text.Length > 0 ? txtOptions.Text + "DBQ=" + parts[++i] + ";" : parts[++i];
						break;
					// Authentication keys are skipped together with their value, because the
					// authentication box and user field rebuild them on save.
					case "Trusted_Connection":
						++i;
						break;
					case "UID":
					case "PWD":
						++i;
						break;
					default:
						// Any other non-empty key with a value after it is kept as an option; the
						// empty entry after the final ';' is dropped here.
						if (!string.IsNullOrEmpty(parts[i]) && i + 1 < parts.Length)
						{
							txtOptions.Text += parts[i] + "=" + parts[++i] + ";";
						}
						break;
				}
			}
			// A null user means Windows authentication, matching what ApplyToConfig stores.
			cmbAuthentication.SelectedIndex = config.User == null ? 0 : 1;
			txtUser.Text = config.User;
			// Called directly so the user group's enabled state matches the index even when the
			// assignment above raised no change event.
			cmbAuthentication_SelectedIndexChanged(null, null);

			strPref.Text = config.StringPrefix;
			strSuff.Text = config.StringSufix;
			numPref.Text = config.NumberPrefix;
			numSuff.Text = config.NumberSufix;
			datPref.Text = config.DatePrefix;
			datSuff.Text = config.DateSufix;
		}
		/// <summary>
		/// Builds the stored ODBC string with {USER} and {PASSWORD} left as placeholders. With DSN
		/// "Sales", options "X=1" and Windows authentication it returns
		/// "DSN=Sales;X=1;Trusted_Connection=yes;".
		/// </summary>
		private string CreateConnectString()
		{
			string str = string.Empty;
			if (cmbODBC.Text.Length > 0)
			{
				str = "DSN=" + cmbODBC.Text + ";";
				//defined DataSource session may containes more options
				if (txtOptions.Text.Length > 0)
				{
					str += txtOptions.Text + ";";
				}
			}
			else
			{
				if (driverList == null)
				{
					GetDataDrivers();
				}
				// For "C:\data\a.mdb" ext is ".mdb", and the first driver name containing it after
				// position 0 is used. An empty extension gives IndexOf 0, so no driver matches and
				// only DBQ is written.
				string ext = Path.GetExtension(txtOptions.Text);
				foreach (string key in driverList)
				{
					if (key.IndexOf(ext) > 0)
					{
						str = @"Driver={" + key + "};";
						break;
					}
				}
				str += "DBQ=" + txtOptions.Text + ";";
			}
			// Index 1 is database authentication; any other index, including no selection, yields
			// a trusted connection.
			str += (cmbAuthentication.SelectedIndex == 1 ? "UID={USER};PWD={PASSWORD};" : "Trusted_Connection=yes;");
			return str;
		}

		/// <summary>
		/// Only database authentication, index 1, enables the user and password fields.
		/// </summary>
		private void cmbAuthentication_SelectedIndexChanged(object sender, EventArgs e)
		{
			grpUser.Enabled = (cmbAuthentication.SelectedIndex > 0);
		}
		/// <summary>
		/// Placeholders are filled only in this local string, so the typed password reaches the
		/// test but not the stored config. A null or empty error text from TestResult counts as
		/// success.
		/// </summary>
		private void btnTest_Click(object sender, System.EventArgs e)
		{
			string connStr = CreateConnectString();
			connStr = connStr.Replace("{USER}", txtUser.Text);
			connStr = connStr.Replace("{PASSWORD}", txtPassword.Text);

			string result = TestResult(connStr, ExternalSource.SourceType.ODBC);
			if (!string.IsNullOrEmpty(result))
			{
				MessageBox.Show(result, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			else
			{
				Assembly asb = Assembly.GetExecutingAssembly();
				MessageBox.Show(InForum.Resources.Text.GetLocal(asb, "DBOK"), "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		/// <summary>
		/// The server string keeps its placeholders. The user is null for Windows authentication so
		/// SetToControls can tell the modes apart, and the password is stored as an empty string.
		/// </summary>
		internal override void ApplyToConfig()
		{
			if (config == null)
			{
				return;
			}
			config.ConnectionType = (int)ExternalSource.SourceType.ODBC;
			config.Server = CreateConnectString();
			config.User = (cmbAuthentication.SelectedIndex == 0 ? null : txtUser.Text);
			config.Password = string.Empty;
			config.StringPrefix = strPref.Text;
			config.StringSufix = strSuff.Text;
			config.NumberPrefix = numPref.Text;
			config.NumberSufix = numSuff.Text;
			config.DatePrefix = datPref.Text;
			config.DateSufix = datSuff.Text;
		}
	}

	/// <summary>
	/// Edits an SAP connection kept as one positional ';' separated string: server, number, ID,
	/// client, language, {USER}, {PASSWORD}, then optionally type index, RFC, router and free
	/// options. The connection type changes the labels of the server and number fields.
	/// </summary>
	class SAPSystem : DataBaseConfig
	{
		/// <summary>
		/// Label texts that cmbType_SelectedIndexChanged swaps in; they are loaded before the type
		/// index is first set, because the handler reads them.
		/// </summary>
		string TXT_APPSERVER;
		string TXT_GROUPSRV;
		string TXT_INSTANCE;
		string TXT_GROUP_NAME;

		TabPageControl tabOptions = new TabPageControl();

		Control grpConnection = new Control();
		Label lblType = new Label();
		ComboBox cmbType = new ComboBox();
		Label lblServer = new Label();
		TextBox txtServer = new TextBox();
		Label lblID = new Label();
		TextBox txtID = new TextBox();
		Label lblNumber = new Label();
		TextBox txtNumber = new TextBox();
		GroupBox grpAuthentication = new GroupBox();
		Label lblUser = new Label();
		TextBox txtUser = new TextBox();
		Label lblPassword = new Label();
		TextBox txtPassword = new TextBox();
		Label lblClient = new Label();
		TextBox txtClient = new TextBox();
		Label lblLanguage = new Label();
		ComboBox cmbLanguage = new ComboBox();

		Control grpOptions = new Control();
		Label lblRouter = new Label();
		TextBox txtRouter = new TextBox();
		Label lblRFC = new Label();
		TextBox txtRFC = new TextBox();
		Label lblOption = new Label();
		TextBox txtOption = new TextBox();

		Button btnTest = new Button();

		/// <summary>
		/// Layout is suspended while the tabs, the two panels and their fields are built, and
		/// resumed once the config is loaded.
		/// </summary>
		internal SAPSystem(ConnectionConfig config) : base(config)
		{
			Assembly asb = Assembly.GetExecutingAssembly();

			ClientSize = new System.Drawing.Size(350, 370);
			SuspendLayout();

			//Tab
			tabOptions.ActiveColor = System.Drawing.Color.Orange;
			tabOptions.ShowCloseButton = false;
			tabOptions.ShowCloseButtonOnPages = false;
			tabOptions.ShowNavigateButton = false;
			tabOptions.SwapTabsUsingMouse = false;
			tabOptions.TabHeight = 20;
			tabOptions.TabStop = false;
			tabOptions.SetBounds(0, 0, 350, 20);
			tabOptions.Tabs.Add(new TabPageItem(InForum.Resources.Text.GetLocal(asb, "sapConnection"), "C", grpConnection));
			tabOptions.Tabs.Add(new TabPageItem(InForum.Resources.Text.GetLocal(asb, "sapAddon"), "O", grpOptions));
			// Both panels get the same bounds directly under the tab strip, each tied to one tab
			// item.
			grpConnection.SetBounds(tabOptions.Left + 1, tabOptions.Bottom, tabOptions.Width - 2, 312);
			grpOptions.SetBounds(tabOptions.Left + 1, tabOptions.Bottom, tabOptions.Width - 2, 312);

			lblType.SetBounds(10, 28, 104, 13);
			lblType.Text = InForum.Resources.Text.GetLocal(asb, "sapType");
			cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbType.SetBounds(120, 24, 200, 20);
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(asb, "sapC1"));
			cmbType.Items.Add(InForum.Resources.Text.GetLocal(asb, "sapC2"));
			cmbType.SelectedIndexChanged += cmbType_SelectedIndexChanged;

			TXT_APPSERVER = InForum.Resources.Text.GetLocal(asb, "sapServer");
			TXT_GROUPSRV = InForum.Resources.Text.GetLocal(asb, "sapMessage");
			lblServer.SetBounds(10, 58, 110, 13);
			txtServer.SetBounds(120, 55, 200, 20);

			lblID.Text = InForum.Resources.Text.GetLocal(asb, "sapId");
			lblID.SetBounds(10, 89, 104, 13);
			txtID.SetBounds(120, 86, 200, 20);

			TXT_INSTANCE = InForum.Resources.Text.GetLocal(asb, "sapNumber");
			TXT_GROUP_NAME = InForum.Resources.Text.GetLocal(asb, "sapgROUP");
			lblNumber.SetBounds(10, 120, 100, 13);
			txtNumber.SetBounds(120, 117, 200, 20);

			Controls.Add(tabOptions);
			Controls.Add(grpConnection);
			Controls.Add(grpOptions);
			grpConnection.Controls.Add(lblType);
			grpConnection.Controls.Add(cmbType);
			grpConnection.Controls.Add(lblServer);
			grpConnection.Controls.Add(txtServer);
			grpConnection.Controls.Add(lblID);
			grpConnection.Controls.Add(txtID);
			grpConnection.Controls.Add(lblNumber);
			grpConnection.Controls.Add(txtNumber);

			grpAuthentication.SetBounds(10, 151, 324, 158);
			grpAuthentication.TabStop = false;
			grpAuthentication.Text = InForum.Resources.Text.GetLocal(asb, "DBAutentication");
			grpConnection.Controls.Add(grpAuthentication);

			lblUser.SetBounds(10, 29, 96, 13);
			lblUser.Text = InForum.Resources.Text.GetLocal(asb, "User");
			txtUser.SetBounds(110, 26, 200, 20);

			lblPassword.SetBounds(10, 59, 96, 13);
			lblPassword.Text = InForum.Resources.Text.GetLocal(asb, "Password");
			txtPassword.SetBounds(110, 56, 200, 20);
			txtPassword.PasswordChar = '#';

			lblClient.SetBounds(10, 90, 96, 13);
			lblClient.Text = InForum.Resources.Text.GetLocal(asb, "sapClient");
			txtClient.SetBounds(110, 87, 200, 20);

			lblLanguage.AutoSize = true;
			lblLanguage.SetBounds(10, 121, 96, 13);
			lblLanguage.Text = InForum.Resources.Text.GetLocal(asb, "sapLang");
			cmbLanguage.FormattingEnabled = true;
			cmbLanguage.Items.AddRange(new object[] {
				"DE",
				"EN",
				"PL"});
			cmbLanguage.SetBounds(110, 118, 200, 21);

			grpAuthentication.Controls.Add(txtUser);
			grpAuthentication.Controls.Add(lblUser);
			grpAuthentication.Controls.Add(txtPassword);
			grpAuthentication.Controls.Add(lblPassword);
			grpAuthentication.Controls.Add(lblClient);
			grpAuthentication.Controls.Add(txtClient);
			grpAuthentication.Controls.Add(lblLanguage);
			grpAuthentication.Controls.Add(cmbLanguage);

			//Options
			lblRouter.Text = InForum.Resources.Text.GetLocal(asb, "sapRouter");
			lblRouter.SetBounds(10, 27, 104, 13);
			txtRouter.SetBounds(120, 24, 200, 20);

			lblRFC.Text = InForum.Resources.Text.GetLocal(asb, "sapRFC");
			lblRFC.SetBounds(10, 58, 104, 13);
			txtRFC.SetBounds(120, 55, 200, 20);

			lblOption.Text = InForum.Resources.Text.GetLocal(asb, "sapOption");
			lblOption.SetBounds(10, 89, 100, 13);
			txtOption.Multiline = true;
			txtOption.SetBounds(120, 86, 200, 200);

			grpOptions.Controls.Add(lblRouter);
			grpOptions.Controls.Add(txtRouter);
			grpOptions.Controls.Add(lblRFC);
			grpOptions.Controls.Add(txtRFC);
			grpOptions.Controls.Add(lblOption);
			grpOptions.Controls.Add(txtOption);

			btnTest = new Button() { BackColor = System.Drawing.Color.WhiteSmoke };
			btnTest.SetBounds(240, 336, 80, 25);
			btnTest.Text = InForum.Resources.Text.GetLocal(asb, "Test");
			btnTest.Click += btnTest_Click;

			//Buttons
			Controls.Add(btnTest);
			tabOptions.SetActiveTabByIndex(0);
			// Setting index 0 fires the type handler, giving the labels their application-server
			// texts before SetToControls may switch to index 1.
			cmbType.SelectedIndex = 0;
			SetToControls();
			ResumeLayout(false);
			PerformLayout();
		}
		private void cmbType_SelectedIndexChanged(object sender, EventArgs e)
		{
			lblServer.Text = (cmbType.SelectedIndex == 1 ? TXT_GROUPSRV : TXT_APPSERVER);
			lblNumber.Text = (cmbType.SelectedIndex == 1 ? TXT_GROUP_NAME : TXT_INSTANCE);
		}

		/// <summary>
		/// The split is capped at 11 parts so the last field, the free options, keeps any ';' it
		/// contains. Fields 5 and 6 hold the placeholders and are skipped; the user and password
		/// boxes come from config.User and config.Password instead. Field 7 is the type index
		/// written by CreateConnectString, parsed back as an integer.
		/// </summary>
		private void SetToControls()
		{
			if (config == null || string.IsNullOrEmpty(config.Server))
			{
				return;
			}
			string[] parts = config.Server.Split(new char[] { ';' }, 11);
			if (parts.Length > 0)
			{
				txtServer.Text = parts[0];
			}
			if (parts.Length > 1)
			{
				txtNumber.Text = parts[1];
			}
			if (parts.Length > 2)
			{
				txtID.Text = parts[2];
			}
			if (parts.Length > 3)
			{
				txtClient.Text = parts[3];
			}
			if (parts.Length > 4)
			{
				cmbLanguage.Text = parts[4];
			}
			txtUser.Text = config.User;
			txtPassword.Text = config.Password;
			if (parts.Length > 7)
			{
				cmbType.SelectedIndex = int.Parse(parts[7]);
			}
			if (parts.Length > 8)
			{
				txtRFC.Text = parts[8];
			}
			if (parts.Length > 9)
			{
				txtRouter.Text = parts[9];
			}
			if (parts.Length > 10)
			{
				txtOption.Text = parts[10];
			}
		}
		/// <summary>
		/// The first seven fields are always written; the last four only when the type is not 0 or
		/// an extra field is set. With server "h", number "00", ID "P1", client "100", language
		/// "EN" and nothing else it returns "h;00;P1;100;EN;{USER};{PASSWORD}".
		/// </summary>
		private string CreateConnectString()
		{
			string str = txtServer.Text + ";" + txtNumber.Text + ";" + txtID.Text + ";" + txtClient.Text + ";" + cmbLanguage.Text + ";{USER};{PASSWORD}";
			if (cmbType.SelectedIndex > 0 || txtRFC.Text.Length > 0 || txtRouter.Text.Length > 0 || txtOption.Text.Length > 0)
			{
				str += ";" + cmbType.SelectedIndex.ToString() + ";" + txtRFC.Text + ";" + txtRouter.Text + ";" + txtOption.Text;
			}
			return str;
		}
		/// <summary>
		/// Exceptions raised during the test are caught here and their message is shown as the
		/// error text.
		/// </summary>
		private void btnTest_Click(object sender, EventArgs e)
		{
			string connStr = CreateConnectString();
			connStr = connStr.Replace("{USER}", txtUser.Text);
			connStr = connStr.Replace("{PASSWORD}", txtPassword.Text);

			string result = string.Empty;
			try
			{
				result = TestResult(connStr, ExternalSource.SourceType.SAP);
			}
			catch (Exception ex)
			{
				result = ex.Message;
			}

			if (!string.IsNullOrEmpty(result))
			{
				MessageBox.Show(result, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			else
			{
				Assembly asb = Assembly.GetExecutingAssembly();
				MessageBox.Show(InForum.Resources.Text.GetLocal(asb, "DBOK"), "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Stores the user as typed and an empty password. Quote delimiters are fixed: single
		/// quotes for strings and dates and none for numbers, since this panel has no fields for
		/// them.
		/// </summary>
		internal override void ApplyToConfig()
		{
			if (config == null)
			{
				return;
			}
			config.ConnectionType = (int)ExternalSource.SourceType.SAP;
			config.Server = CreateConnectString();
			config.User = txtUser.Text;
			config.Password = string.Empty;
			config.StringPrefix = config.StringSufix = "'";
			config.NumberPrefix = config.NumberSufix = "";
			config.DatePrefix = config.DateSufix = "'";
		}
	}

	/// <summary>
	/// Base panel holding the ConnectionConfig that subclasses load in SetToControls and write in
	/// ApplyToConfig; a null config makes every ApplyToConfig return without change.
	/// </summary>
	class DataBaseConfig : GroupBox
	{
		protected ConnectionConfig config;

		internal DataBaseConfig(ConnectionConfig config)
		{
			// Starts at zero size; each subclass sets its own size in its constructor.
			Size = new System.Drawing.Size(0, 0);
			this.config = config;
		}
		/// <summary>
		/// Writes a MicrosoftSQL type with an empty server, a null user and double-quote delimiters
		/// for strings and dates.
		/// </summary>
		internal virtual void ApplyToConfig()
		{
			if (config == null)
			{
				return;
			}
			config.ConnectionType = (int)ExternalSource.SourceType.MicrosoftSQL;
			config.Server = string.Empty;
			config.User = null;
			config.Password = string.Empty;
			config.StringPrefix = config.StringSufix = "\"";
			config.NumberPrefix = config.NumberSufix = "";
			config.DatePrefix = config.DateSufix = "\"";
		}
		/// <summary>
		/// Builds a throwaway ExternalSource with the given string and an empty definition, runs
		/// GetData, and returns its SourceError; callers treat null or empty as success. Exceptions
		/// from GetData are not caught here and reach the caller.
		/// </summary>
		internal string TestResult(string connectionString, ExternalSource.SourceType sourceType)
		{
			ExternalSource source = new ExternalSource();
			source.Type = sourceType;
			source.SourceConnection = connectionString;
			source.SourceDefinition = string.Empty;
			source.GetData(CommandBehavior.Default);
			return source.SourceError;
		}
	}
}
