/*
 * Loads the host's XML settings into fields, reading the file once with a forward-only reader. The
 * constructor picks the file, ReadXml hands each known element to a field, and ReadSmtp and
 * ReadParameters take over for the mail and parameter sections, while ConnectionConfig parses the
 * connection element. A full load also creates the connection object, re-encrypts a connection
 * password that could not be decoded when the file is writable, fills empty folder settings with
 * relative defaults and expands environment variables in paths. A partial load leaves Connection
 * null, so every connection-related element is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ReportingPlusHost
{
	internal class AppConfig
	{
		/// <summary>
		/// Element names ReadXml compares against; the switch matches them exactly and
		/// case-sensitively.
		/// </summary>
		private const string XML_APPNAME = "AppName";
		private const string XML_VENDORNAME = "Vendor";
		private const string XML_REPORTINGPLUS = "ReportingPlus";
		private const string XML_LANGUAGE = "Language";
		private const string XML_CHECKVERSION = "CheckVersion";
		private const string XML_DATE_SHOW = "DatePresentation";
		private const string XML_SOLUTIONS = "Solutions";
		private const string XML_DOCUMENTS = "Documents";
		private const string XML_TEMPLATES = "Templates";
		private const string XML_WORKING = "WorkingFolder";
		private const string XML_CONNECTION = "Connection";
		private const string XML_MAIL = "Smtp";
		private const string XML_PARAMETERS = "Parameters";
		private const string XML_PARAMETER_DATA = "ParameterData";
		private const string XML_STRING = "String";
		private const string XML_NUMBER = "Number";
		private const string XML_DATE = "Date";
		private const string XML_MACRO = "Macro";

		/// <summary>
		/// A relative path, so it resolves against the current directory of the process rather than
		/// the executable's folder.
		/// </summary>
		internal const string APPLICATION_CONFIG = ".\\ReportingPlusHost.config";

		/// <summary>
		/// Becomes true only after an existing config file was read without an exception; it stays
		/// false when the file is missing.
		/// </summary>
		internal bool IsConfigOK;
		internal string AppName;
		internal string ReportingPlus;
		internal string Language;
		internal string CheckVersion;
		internal string Solutions;
		internal string Documents;
		internal string Templates;
		internal string WorkingFolder;
		internal string SchedulerFolder;
		internal string ConnectionKey;
		internal ConnectionConfig Connection;
		internal List<ParameterConfig> Parameters;
		internal string ParameterData;
		internal string MailServer;
		internal string MailPort;
		internal string MailFrom;
		internal string MailTo;
		internal string MailUser;
		internal string MailPassword;
		internal bool MailSSL;
		internal string MacroApply;
		/// <summary>
		/// Fixed '.' decimal separator used to parse numeric parameter start values whatever the
		/// user's culture.
		/// </summary>
		internal NumberFormatInfo DECIMAL_SEPARATOR;
		internal string SelectionTextLocalization;
		internal string VendorName = "ReportingPlusSmart";
		internal string DatePresentationSettings;
		/// <summary>
		/// Computed before reading on a full load; CorrectPassword rewrites the file only when this
		/// is true.
		/// </summary>
		internal bool HasWriteAccess;

		/// <summary>
		/// With fullLoad the configFile argument is treated as an executable path and replaced: the
		/// local APPLICATION_CONFIG wins if it exists, otherwise the last four characters are
		/// swapped for .config, so Host.exe becomes Host.config. Reading must finish before
		/// CorrectPassword, which needs the decoded password and UnsecureFlag.
		/// </summary>
		internal AppConfig(string configFile, bool fullLoad)
		{
			if(fullLoad)
				Connection = new ConnectionConfig();

			DECIMAL_SEPARATOR = new NumberFormatInfo() { NumberDecimalSeparator = "." };
			SelectionTextLocalization = InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(), "Selections");

			Parameters = new List<ParameterConfig>();

			if(fullLoad)
				configFile = File.Exists(APPLICATION_CONFIG) ? APPLICATION_CONFIG : configFile.Substring(0, configFile.Length - 4) + ".config";

			// A missing file leaves every setting null and IsConfigOK false, and none of the
			// defaults below are applied.
			if(File.Exists(configFile))
			{
				if(fullLoad)
					HasWriteAccess = HelperLibrary.HasWriteAccess(configFile);

				using(var xml = new XmlTextReader(new StreamReader(configFile, Encoding.UTF8)))
					ReadXml(xml);
				IsConfigOK = true;

				if(fullLoad)
				{
					try
					{
						CorrectPassword(configFile);
					}
					catch(Exception ex)
					{
						// A failure while re-encrypting or saving clears the in-memory password
						// and only informs the user; loading then continues with the defaults.
						Connection.Password = string.Empty;
						MessageBox.Show("Password is incorrectly encrypted\n\n" + ex.Message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}

					// Empty folder settings fall back to paths relative to the current directory.
					// ReadXml never reads SchedulerFolder, so on a full load it ends up with this
					// default.
					if(string.IsNullOrEmpty(Solutions))
						Solutions = ".\\Solutions";

					if(string.IsNullOrEmpty(Documents))
						Documents = ".\\Documents";

					if(string.IsNullOrEmpty(Templates))
						Templates = ".\\RDLTemplates";

					if(string.IsNullOrEmpty(WorkingFolder))
						WorkingFolder = ".\\Temp";

					if(string.IsNullOrEmpty(SchedulerFolder))
						SchedulerFolder = ".\\Scheduler";

					if(string.IsNullOrEmpty(ReportingPlus))
						ReportingPlus = ".\\ReportingPlus.exe";

					// Expansion runs only when a '%' is present; for example, %TEMP%\Work becomes
					// the expanded temp path followed by \Work. SchedulerFolder is not expanded.
					if(Solutions.IndexOf('%', 0, Solutions.Length) >= 0)
						Solutions = Environment.ExpandEnvironmentVariables(Solutions);

					if(Documents.IndexOf('%', 0, Documents.Length) >= 0)
						Documents = Environment.ExpandEnvironmentVariables(Documents);

					if(Templates.IndexOf('%', 0, Templates.Length) >= 0)
						Templates = Environment.ExpandEnvironmentVariables(Templates);

					if(WorkingFolder.IndexOf('%', 0, WorkingFolder.Length) >= 0)
						WorkingFolder = Environment.ExpandEnvironmentVariables(WorkingFolder);

					if(ReportingPlus.IndexOf('%', 0, ReportingPlus.Length) >= 0)
						ReportingPlus = Environment.ExpandEnvironmentVariables(ReportingPlus);

					if(string.IsNullOrEmpty(MacroApply))
						MacroApply = "1";
				}
			}
		}

		/// <summary>
		/// Visits every node but reacts only to start elements with listed names. Unknown elements
		/// are ignored, but their children are still visited, so a known name nested anywhere is
		/// picked up. Text values use ReadString, which moves the reader past the element's text.
		/// </summary>
		private void ReadXml(XmlReader xml)
		{
			while(xml.Read())
			{
				if(xml.NodeType == XmlNodeType.Element)
				{
					switch(xml.Name)
					{
						case XML_APPNAME:
							AppName = xml.ReadString();
							break;
						case XML_VENDORNAME:
							VendorName = xml.ReadString();
							break;
						case XML_REPORTINGPLUS:
							ReportingPlus = xml.ReadString();
							break;
						case XML_SOLUTIONS:
							Solutions = xml.ReadString();
							break;
						case XML_DOCUMENTS:
							Documents = xml.ReadString();
							break;
						case XML_LANGUAGE:
							Language = xml.ReadString();
							break;
						case XML_CHECKVERSION:
							CheckVersion = xml.ReadString();
							break;
						case XML_DATE_SHOW:
							DatePresentationSettings = xml.ReadString();
							break;
						case XML_TEMPLATES:
							Templates = xml.ReadString();
							break;
						case XML_WORKING:
							WorkingFolder = xml.ReadString();
							break;
						// On a partial load Connection is null, so the element is ignored.
						case XML_CONNECTION:
							if(Connection != null)
								Connection.ReadConnection(xml);
							break;
						case XML_MAIL:
							ReadSmtp(xml);
							break;
						case XML_MACRO:
							MacroApply = xml.ReadString();
							break;
						// These three elements override the connection's delimiters, so file order
						// matters. If they come before Connection, ReadConnection overwrites them
						// with its own attributes or defaults. If they come after, they win, and a
						// missing attribute leaves that delimiter null with no default.
						case XML_STRING:
							if(Connection != null)
								Connection.StringPrefix = xml.GetAttribute("Prefix");

							if(Connection != null)
								Connection.StringSufix = xml.GetAttribute("Sufix");

							break;
						case XML_NUMBER:
							if(Connection != null)
								Connection.NumberPrefix = xml.GetAttribute("Prefix");

							if(Connection != null)
								Connection.NumberSufix = xml.GetAttribute("Sufix");

							break;
						case XML_DATE:
							if(Connection != null)
								Connection.DatePrefix = xml.GetAttribute("Prefix");

							if(Connection != null)
								Connection.DateSufix = xml.GetAttribute("Sufix");

							break;
						case XML_PARAMETER_DATA:
							ParameterData = xml.ReadString();
							break;
						// An empty Parameters element has no end tag for ReadParameters to stop
						// at, so it is not entered.
						case XML_PARAMETERS:
							if(!xml.IsEmptyElement)
								ReadParameters(xml);
							break;
					}
				}
			}
		}

		/// <summary>
		/// ReadConnection assigns UnsecureFlag rather than combining it and reads Password last, so
		/// bit 1 is set exactly when the Password attribute failed both decodings. The file is
		/// reloaded as a DOM and only the Password attribute is replaced with the Cipher format
		/// that ReadConnection decodes on the next load. A Connection node without a Password
		/// attribute makes the indexer return null and the assignment throw.
		/// </summary>
		private void CorrectPassword(string configFile)
		{
			// Se non ha il flag di Password non so se riscriverlo a causa di eventuali limitazioni sull'utente

			if(HasWriteAccess	&&
				(Connection.UnsecureFlag & 1) == 1)
			{
				var doc = new XmlDocument();
				doc.Load(configFile);
				XmlNode node = doc.SelectSingleNode("configuration//applicationSettings//Connection");
				if(node != null)
				{
					node.Attributes["Password"].Value = ConnectionConfig.Cipher.Encrypt(Connection.Password);
					HelperLibrary.SaveXmlDocument(doc, configFile);
				}
			}
		}

		/// <summary>
		/// Takes every mail setting from attributes of the Smtp element, and SSL is on only for the
		/// exact text "1". User and password go through CryptString(false, ...) only when
		/// non-empty, so missing values stay null.
		/// </summary>
		private void ReadSmtp(XmlReader xml)
		{
			MailServer = xml.GetAttribute("Server");
			MailFrom = xml.GetAttribute("From");
			MailTo = xml.GetAttribute("To");
			MailPort = xml.GetAttribute("Port");
			MailSSL = xml.GetAttribute("SSL") == "1";
			MailUser = xml.GetAttribute("User");

			if(!string.IsNullOrEmpty(MailUser))
				MailUser = InForum.Document.Template.ExternalFormatedDocument.ExternalSource.CryptString(false, MailUser);

			MailPassword = xml.GetAttribute("Password");

			if(!string.IsNullOrEmpty(MailPassword))
				MailPassword = InForum.Document.Template.ExternalFormatedDocument.ExternalSource.CryptString(false, MailPassword);
		}

		/// <summary>
		/// Consumes nodes until the end tag of Parameters, so the outer ReadXml loop resumes after
		/// the section. Each Parameter takes the description of the Folder that encloses it. A
		/// non-empty Folder sets the description, its end tag clears it, and an empty Folder clears
		/// it at once.
		/// </summary>
		private void ReadParameters(XmlReader xml)
		{
			string folder = null;

			while(xml.Read())
			{
				if(xml.NodeType == XmlNodeType.Element)
				{
					if(xml.Name == "Parameter")
					{
						var parameter = new ParameterConfig(this);
						parameter.Name = xml.GetAttribute("Name");
						parameter.Description = xml.GetAttribute("Description");
						// Type is required: a missing or non-numeric value makes int.Parse throw
						// out of the constructor.
						parameter.DataType = int.Parse(xml.GetAttribute("Type"));
						parameter.InitialValue = xml.GetAttribute("StartValue");
						parameter.Hidden = xml.GetAttribute("Hidden");
						string multi = xml.GetAttribute("MultiValue");

						if(!xml.IsEmptyElement)
						{
							parameter.Source = xml.ReadString();
							parameter.Source = parameter.Source.Trim();
						}

						// When MultiValue is present it becomes the input method, or single item
						// if it is not an integer. When it is absent, a parameter with source text
						// becomes single item and one without becomes free edit.
						if(multi != null)
						{
							if(!int.TryParse(multi, out parameter.InputMethod))
								parameter.InputMethod = ParameterConfig.INPUT_SINGLE_ITEM;
						}
						else
						{
							parameter.InputMethod = string.IsNullOrEmpty(parameter.Source) ? ParameterConfig.INPUT_EDIT : ParameterConfig.INPUT_SINGLE_ITEM;
						}

						parameter.Value = parameter.InitialValue;

						// Numeric free-edit start values are parsed with '.' and written back in
						// the current culture, so "3.5" becomes "3,5" under a comma culture.
						// Values that fail to parse stay as given.
						if(
							parameter.DataType == (int)InForum.DataEngine.ColumnBase.ExternalTypeEnum.Numeric	&&
							parameter.InputMethod == ParameterConfig.INPUT_EDIT	&&
							double.TryParse(parameter.InitialValue, NumberStyles.Float, DECIMAL_SEPARATOR, out double dblValue))
						{
							parameter.Value = dblValue.ToString();
						}

						parameter.Folder = folder;
						Parameters.Add(parameter);
					}

					if(xml.Name == "Folder")
						folder = xml.IsEmptyElement ? null : xml.GetAttribute("Description");
				}
				else if(xml.Name == XML_PARAMETERS)
					break;
				else if(xml.Name == "Folder")
					folder = null;
			}
		}
	}
}
