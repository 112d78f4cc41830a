/*
 * Edits the connection settings of an SQL Server or Oracle data source in a dialog built on
 * DataBaseConfig, whose config object and TestResult it uses. The constructor builds the controls,
 * then fills them in SetToControls by parsing the stored connection string in config.Server.
 * CreateConnectString turns the controls back into a connection string from one of four templates
 * and keeps {USER} and {PASSWORD} as placeholders. The test button fills those placeholders from
 * the text boxes, while ApplyToConfig stores the string with the placeholders still in it and an
 * empty password. The serverType, 1 for SQL Server or 2 for Oracle, picks the template family and
 * the literal delimiters written to config.
 */
using InForum.Document.Template.ExternalDataSpace;
using InForum.Resources;
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ReportingPlusHost
{
    /// <summary>
    /// Ekran ustawień dostępu do baz danych SQL Server/Oracle
    /// </summary>
    class SQLDataBase : DataBaseConfig
    {
        /// <summary>
        /// %server% and %database% are replaced whenever a string is built; {USER} and {PASSWORD}
        /// are replaced only when testing. The _WIN variants use integrated Windows sign-in and
        /// have no user tokens.
        /// </summary>
        private const string SQL_CONNECT_WIN = "Persist Security Info=False;Application Name=External DataSpace;Connect Timeout=30;server=%server%;database=%database%;Integrated Security=SSPI";
        private const string SQL_CONNECT_SRV = "Persist Security Info=False;Application Name=External DataSpace;Connect Timeout=30;server=%server%;database=%database%;User Id={USER};Password={PASSWORD};";

        /// <summary>
        /// Both Oracle templates name port 1521. CreateConnectString replaces that exact text when
        /// another port is typed, and SetToControls hides 1521 when reading a string back.
        /// </summary>
        private const string ORACLE_CONNECT_WIN = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=%server%)(PORT=1521)))(CONNECT_DATA=(SERVICE_NAME=%database%)));User Id=/;";
        private const string ORACLE_CONNECT_SRV = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=%server%)(PORT=1521)))(CONNECT_DATA=(SERVICE_NAME=%database%)));User Id={USER};Password={PASSWORD};";

        /// <summary>
        /// Any value other than 1 or 2 gives an empty connection string and leaves the literal
        /// delimiters in config unchanged.
        /// </summary>
        private int serverType; //1-SQl Server, 2-Oracle
        
        private TextBox txtServer;
        private TextBox txtDatabase;

        private ComboBox cmbAuthentication;

        private GroupBox grpUser;
        private TextBox txtUser;
        private TextBox txtPassword;
                
        private Button btnTest;

        internal SQLDataBase(ConnectionConfig config, int serverType) : base(config)
        {
            Size = new System.Drawing.Size(350, 230);
            this.serverType = serverType;

            Assembly asm = Assembly.GetExecutingAssembly();
            this.Text = InForum.Resources.Text.GetLocal(asm, "Settings");

            Label lblServer = new Label();
            lblServer.SetBounds(18, 24, 80, 14);
            lblServer.Text = InForum.Resources.Text.GetLocal(asm, "Server");
            this.txtServer = new TextBox();
            this.txtServer.SetBounds(100, 21, 220, 20);
            this.Controls.Add(lblServer);
            this.Controls.Add(this.txtServer);

            Label lblDatabase = new Label();
            lblDatabase.SetBounds(18, 56, 80, 13);
            lblDatabase.Text = InForum.Resources.Text.GetLocal(asm, "Database");
            this.txtDatabase = new TextBox();
            this.txtDatabase.SetBounds(100, 52, 220, 20);
            this.Controls.Add(lblDatabase);
            this.Controls.Add(this.txtDatabase);

            Label lblLogin = new Label();
            lblLogin.SetBounds(18, 88, 80, 13);
            lblLogin.Text = InForum.Resources.Text.GetLocal(asm, "LoginPrompt");
            this.cmbAuthentication = new ComboBox();
            this.cmbAuthentication.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbAuthentication.Items.Add(InForum.Resources.Text.GetLocal(asm, "WinAuthentication"));
            this.cmbAuthentication.Items.Add(InForum.Resources.Text.GetLocal(asm, "DBAutentication"));
            this.cmbAuthentication.SetBounds(100, 81, 220, 20);
            this.cmbAuthentication.SelectedIndexChanged += new EventHandler(this.cmbAuthentication_SelectedIndexChanged);
            this.Controls.Add(lblLogin);
            this.Controls.Add(this.cmbAuthentication);

            this.grpUser = new GroupBox();
            this.grpUser.Controls.Add(this.txtPassword);
            this.grpUser.SetBounds(13, 108, 320, 81);
            this.Controls.Add(this.grpUser);

            Label lblUser = new Label();
            lblUser.SetBounds(8, 20, 80, 13);
            lblUser.Text = InForum.Resources.Text.GetLocal(asm, "User");
            this.txtUser = new TextBox();
            this.txtUser.SetBounds(88, 17, 220, 20);
            this.grpUser.Controls.Add(lblUser);
            this.grpUser.Controls.Add(this.txtUser);

            Label lblPassword = new Label();
            lblPassword.SetBounds(8, 50, 80, 13);
            lblPassword.Text = InForum.Resources.Text.GetLocal(asm, "Password");
            this.txtPassword = new TextBox();
            this.txtPassword.SetBounds(88, 47, 220, 20);
            this.txtPassword.PasswordChar = '#';
            this.grpUser.Controls.Add(lblPassword);
            this.grpUser.Controls.Add(this.txtPassword);

            this.btnTest = new Button() { BackColor = Color.WhiteSmoke };
            this.btnTest.SetBounds(240, 194, 80, 25);
            this.btnTest.Text = InForum.Resources.Text.GetLocal(asm, "Test");
            this.btnTest.Click += new EventHandler(this.btnTest_Click);
            this.Controls.Add(this.btnTest);

            // Runs only after every control exists, because it writes to the text boxes and sets
            // the combo box index. Setting the index raises SelectedIndexChanged, which sets the
            // enabled state of the user group.
            SetToControls();
        }

        /// <summary>
        /// Ustawienie konfiguracji połączenia w kontrolkach
        /// </summary>
        private void SetToControls()
        {
            // With no config or no stored server string the controls stay empty and no
            // authentication mode is selected, so the user group stays enabled.
            if (config == null || config.Server == null)
                return;
            
            // Cutting at '=', ';' and parentheses leaves each key directly followed by its value;
            // for example "(HOST=db1)(PORT=1522)" gives the tokens "HOST", "db1", then two empty
            // ones, then "PORT", "1522".
            string[] strs = config.Server.Split(new char[]{'=', ';', '(', ')'});

            string host = string.Empty;
            string service_name = string.Empty;
            string port = string.Empty;

            // Each recognised key takes the next token as its value by advancing i past it. Oracle
            // keys are upper case and SQL Server keys lower case, and the match is case-sensitive.
            for (int i = 0; i < strs.Length; i++)
            {   

                switch (strs[i])
                {
                    case "HOST":
                        host = strs[++i];
                        break;

                    case "SERVICE_NAME":
                        service_name = strs[++i];
                        break;

                    case "PORT":
                        port = strs[++i];
                        break;
                    
                    case "server":
                        host = strs[++i];
                        break;

                    case "database":
                        service_name = strs[++i];
                        break;
                  
                }
            }

            // The default Oracle port is dropped and any other port is added to the host after a
            // comma, so HOST=db1 with PORT=1522 shows as "db1,1522", which CreateConnectString
            // splits again.
            if (port == "1521") port = string.Empty;
            if (port.Length > 0) host += "," + port;

            txtServer.Text = host;
            txtDatabase.Text = service_name;

            // A null stored user means integrated sign-in (index 0), the same rule ApplyToConfig
            // uses when writing.
            cmbAuthentication.SelectedIndex = (config.User == null)?0:1;
            txtUser.Text = config.User;
        }

        /// <summary>
        /// Konstruowanie ciągu połączenia na podstawie kontrolek
        /// </summary>
        /// <returns></returns>
        private string CreateConnectString()
        {
            // Returns the chosen template with %server% and %database% filled in; the user and
            // password placeholders are left in it.
            string connect = string.Empty;
            string host = txtServer.Text;
            string port = null;

            if (serverType == 1)   // SQL Server
            {
                connect = (cmbAuthentication.SelectedIndex == 0) ? SQL_CONNECT_WIN : SQL_CONNECT_SRV;
            }
            else if (serverType == 2)   // Oracle
            {
                connect = (cmbAuthentication.SelectedIndex == 0) ? ORACLE_CONNECT_WIN : ORACLE_CONNECT_SRV;

                // For Oracle a trailing ",port" is split off: "db1,1522" has its comma at index 3,
                // and 3 >= 8 - 6, so port becomes "1522" and host "db1". A comma at index 0, or
                // more than five characters before the end, stays part of the host. For SQL Server
                // the whole host text, comma included, goes into server= unchanged.
                int c_index = host.LastIndexOf(',');
                if (c_index > 0 && c_index >= host.Length - 6)  // w IS 6 znaków na porty; wyrzucenie portu IS z hosta 
                {
                    port = host.Substring(c_index + 1);
                    host = host.Substring(0, c_index);
                }

            }

            connect = connect.Replace("%server%", host);
            connect = connect.Replace("%database%", txtDatabase.Text);
            // Only the Oracle templates contain PORT=1521, so this replacement has an effect only
            // for Oracle.
            if (!string.IsNullOrEmpty(port)) connect = connect.Replace("PORT=1521", "PORT=" + port);

            return connect;
        }

        /// <summary>
        /// The user and password group is enabled only for database authentication (index 1);
        /// Windows sign-in or no selection disables it.
        /// </summary>
        private void cmbAuthentication_SelectedIndexChanged(object sender, EventArgs e)
        {
            grpUser.Enabled = (cmbAuthentication.SelectedIndex > 0);
        }

        /// <summary>
        /// Builds a complete connection string with the typed user and password and passes it to
        /// TestResult. A non-empty returned text is shown as the error; a null or empty one as
        /// success.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            string connect = CreateConnectString();
            connect = connect.Replace("{USER}", txtUser.Text);
            connect = connect.Replace("{PASSWORD}", txtPassword.Text);

            string message = TestResult(connect, ExternalSource.SourceType.SQLServer);
            if (!string.IsNullOrEmpty(message))
                MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                MessageBox.Show(InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(),"DBOK"), "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Zastosowanie uzyskanej konfiguracji do _dbConfig
        /// </summary>
        internal override void ApplyToConfig()
        {
            // Nothing is written when there is no config object.
            if (config == null) return;

            config.ConnectionType = (int)ExternalSource.SourceType.Database;

            // The stored server string keeps the {USER} and {PASSWORD} placeholders, and the
            // password is blanked rather than saved.
            config.Server = CreateConnectString();            
            // Windows sign-in is recorded as a null user, which SetToControls reads back as index
            // 0.
            config.User = (cmbAuthentication.SelectedIndex == 0) ? null : txtUser.Text;
            config.Password = string.Empty;
                        
            // SQL Server dates are wrapped as Convert(datetime, '...', 121), style 121 being
            // yyyy-mm-dd hh:mi:ss.mmm; Oracle dates are wrapped as TO_DATE('...','yyyy-mm-dd').
            // Strings get single quotes and numbers no delimiters. Other serverType values leave
            // all six delimiters as they were.
            switch (serverType)
            {
                case 1:  //SQL Server
                     config.StringPrefix = config.StringSufix = "'";
                    config.NumberPrefix = config.NumberSufix = string.Empty;
                    config.DatePrefix = "Convert(datetime, '";
                    config.DateSufix = "', 121)";
                    break;

                case 2: //Oracle                    
                    config.StringPrefix = config.StringSufix = "'";
                    config.NumberPrefix = config.NumberSufix = string.Empty;
                    config.DatePrefix = "TO_DATE('";
                    config.DateSufix = "','yyyy-mm-dd')";
                    break;
            }
            
        }
    }
}
