/*
 * Entry point that either opens the main window or, when the first argument starts with /o,
 * renders a report document unattended and returns an exit code. Batch runs gather settings into
 * static fields, first from an optional XML configuration file and then from command-line
 * switches. PrepareEGLDocument copies those settings onto a loaded document and clears each one
 * after use. Before processing, a database source may carry a security query that must return 1
 * against its own connection. Output file names are expanded from placeholders, the document type
 * follows the file extension, and SendMail can mail the result using the SMTP settings gathered
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using System.Threading;

using InForum.Document.Template.ExternalFormatedDocument;
using InForum.Resources;
using System.Net;
using System.Text;
using System.Net.Mail;

namespace ReportingPlus
{
	static class Program
	{
        /// <summary>
        /// Set from a Vendor element. PrepareEGLDocument consumes it and resets it to null.
        /// </summary>
        static string vendorName;
        /// <summary>
        /// Set from a SplitColumn element and copied to the document in batch mode.
        /// </summary>
        internal static string splitColumn;
        /// <summary>
        /// Numeric source type whose sources receive connectionString. A value of 0 leaves document
        /// connections untouched.
        /// </summary>
        static int connectionType;
        static string connectionString;
        /// <summary>
        /// Full output path built from a scheduler element. It may still hold {…} placeholders,
        /// which SetOutputFile expands.
        /// </summary>
        static string outputSchedule;
        static string smtpAddress;
        /// <summary>
        /// A value of -1 means no port was given, so SendMail keeps the SmtpClient default port.
        /// </summary>
        static int smtpPort = -1;
        static bool smtpSSL = false;
        static string smtpFrom;
        static string smtpTo;
        static string smtpAuthenticationUser;
		static string smtpAuthenticationPassword;
        /// <summary>
        /// Maps parameter names to raw values, filled from /m switches and Parameter elements. A
        /// later entry with the same name overwrites an earlier one.
        /// </summary>
        static Dictionary<string, string> macros;
        /// <summary>
        /// Routes error output to the console instead of message boxes. Only BatchProcessing sets
        /// it.
        /// </summary>
        static bool consoleProcessing = false;

		/// <summary>
		/// Glavna ulazna tačka aplikacije
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Handlers are registered before any form exists, so exceptions on the UI thread and
			// on other threads both reach DisplayException.
			Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
			// This must come before Application.Run. It sends UI-thread exceptions to the
			// ThreadException handler instead of the default dialog.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

            int retVal = 0;
            // With no arguments nothing runs and 0 is returned, but activity is still stored
            // below.
            if (args.Length != 0) {
                // Batch syntax is /o document output [switches]. Any other first argument is
                // handed to the main form.
                if (args[0].StartsWith("/o", StringComparison.OrdinalIgnoreCase))
                    retVal = BatchProcessing(args);
                else
				    Application.Run(new MainForm(args));
            }
			// Runs after both the batch path and the window, using the static proxy held by
			// MainForm.
			MainForm.licenseProxy.StoreActivity();
			return retVal;
		}

        /// <summary>
        /// Reads switches that follow the three fixed arguments. /m name value adds a macro, /s
        /// server[,port][,ssl] sets SMTP, /f and /t set sender and recipients, and /c loads another
        /// configuration file. Only the second character is checked, case-insensitively, so /mac
        /// acts as /m. A switch with no following value is ignored, and tokens not starting with /
        /// are skipped.
        /// </summary>
        static void ParseArguments(string[] args)
        {
			if (args.Length <= 3)
                return;
			if (macros == null)
				macros = new Dictionary<string, string>();
            int i = 3;
            while (i < args.Length)
            {
                string curArg = args[i++];
                if (curArg.Length < 2 || curArg[0] != '/')
                    continue;
				switch (char.ToLower(curArg[1]))
				{
				case 'm':
					if (i >= args.Length)
						continue;
					string macroName = args[i++];
					// A trailing /m name with no value stores an empty string instead of being
					// dropped.
					macros[macroName] = i < args.Length ? args[i++] : string.Empty;
					break;
                case 's':
                    if (i >= args.Length)
                        continue;
                    smtpAddress = args[i++];
                    // For example, "mail.local,25,ssl" gives host mail.local, port 25 and SSL on.
                    // Parts that are neither ssl nor a number are ignored.
                    if (smtpAddress.Contains(",")) {
                        string[] smtp = smtpAddress.Split(new char[] { ',' });
                        smtpAddress = smtp[0];
                        for (int i1 = 1; i1 < smtp.Length; i1++) {
                            if (string.Compare("ssl", smtp[i1], true) == 0)
                                smtpSSL = true;
                            else {
                                int port;
                                if (int.TryParse(smtp[i1], out port))
                                    smtpPort = port;
                            }
                        }
                    }
                    break;
                case 'f':
                    if (i >= args.Length)
                        continue;
                    smtpFrom = args[i++];
                    break;
                case 't':
                    if (i >= args.Length)
                        continue;
                    smtpTo = args[i++];
                    break;
                case 'c':
                    if (i >= args.Length)
                        continue;
                    // Settings from this file overwrite those from earlier switches, and later
                    // switches overwrite the file's settings.
                    string cfgFile = args[i++];
                    ReadConfig(cfgFile);
                    break;
				}
            }
        }

		/// <summary>
		/// Streams the XML configuration and stores each recognised element in the static settings,
		/// skipping unknown elements. It returns the text of an egl element if one is present,
		/// otherwise the path it was given, so a configuration file can name the document to
		/// process. Any exception is shown through DisplayException and stops reading, but settings
		/// read so far are kept.
		/// </summary>
		internal static string ReadConfig(string xmlPath)
		{
			XmlTextReader xmlr = null;
			try
			{
				if (macros == null)
					macros = new Dictionary<string, string>();
				xmlr = new XmlTextReader(xmlPath);
				// With no resolver, external references such as DTDs are not fetched while
				// reading.
				xmlr.XmlResolver = null;
				while (xmlr.Read())
				{
					if (xmlr.NodeType != XmlNodeType.Element)
						continue;
					switch (xmlr.Name)
					{
						case "workingFolder":
							// The value is taken from the next node, which is expected to be the
							// element's text.
							if (!xmlr.Read())
								break;
							// This changes the process working directory, so relative paths used
							// later, including the document name, resolve against it.
							Environment.CurrentDirectory = xmlr.Value;
							break;
						case "egl":
							if (!xmlr.Read())
								break;
							xmlPath = xmlr.Value;
							break;
                        case "connection":
                            string ctype = xmlr.GetAttribute("type");
                            if (string.IsNullOrEmpty(ctype))
                                break;
                            // int.Parse throws on a non-numeric type, which ends the whole read
                            // through the catch below.
                            connectionType = int.Parse(ctype);
                            if (!xmlr.Read())
                                break;
                            // The stored text is passed through CryptString with false before use.
                            // The SMTP user and password below are handled the same way.
                            connectionString = ExternalSource.CryptString(false, xmlr.Value);
                            break;
						case "SplitColumn":
							if (!xmlr.Read())
								break;
							splitColumn = xmlr.Value;
							break;
						case "Vendor":
							if (!xmlr.Read())
								break;
							vendorName = xmlr.Value;
							break;
						case "Parameter":
							string name = xmlr.GetAttribute("Name");
							// A missing or empty Name stores an empty value under an empty key. An
							// empty element, or one whose next node has no value, also stores an
							// empty string.
							macros[name ?? string.Empty] = !string.IsNullOrEmpty(name) && !xmlr.IsEmptyElement && xmlr.Read() && xmlr.HasValue ? xmlr.Value : string.Empty;
							break;
						case "Smtp":
                            smtpAddress = xmlr.GetAttribute("Server");
                            string portStr = xmlr.GetAttribute("Port");
                            int port;
                            if (int.TryParse(portStr, out port))
                                smtpPort = port;
                            // Only the exact text 1 turns SSL on. Any other value, or none, turns
                            // it off.
                            smtpSSL = xmlr.GetAttribute("SSL") == "1";
                            smtpFrom = xmlr.GetAttribute("From");
                            smtpTo = xmlr.GetAttribute("To");
                            string user = xmlr.GetAttribute("User");
                            // User and password keep their previous values when these attributes
                            // are absent.
                            if (!string.IsNullOrEmpty(user))
                                smtpAuthenticationUser = ExternalSource.CryptString(false, user);
                            string password = xmlr.GetAttribute("Password");
                            if (string.IsNullOrEmpty(password))
                                break;
                            smtpAuthenticationPassword = ExternalSource.CryptString(false, password);
							break;
                        case "scheduler":
                            string typeStr = xmlr.GetAttribute("type");
                            string path = xmlr.GetAttribute("folder");
                            string dest = xmlr.GetAttribute("sygnature");
                            // Without a sygnature, the name comes from the path, with doubled
                            // apostrophes turned into spaces. That path may already be the egl
                            // value if that element came earlier.
                            if (string.IsNullOrEmpty(dest))
                                dest = Path.GetFileNameWithoutExtension(xmlPath).Replace("''", " ");
                            // Type 0 appends .xlsx unless the name already ends in .csv, type 1
                            // appends .pdf, and anything else appends .i3egl. For example, folder
                            // C:\out, no sygnature, path Sales.i3skgl and type 1 give
                            // C:\out\Sales.pdf.
                            outputSchedule = path + "\\" + dest + (typeStr == "0" ? (dest.Trim().EndsWith(".csv", StringComparison.OrdinalIgnoreCase)? string.Empty: ".xlsx") : (typeStr == "1"? ".pdf" : ".i3egl"));
                            break;
					}
				}
			}
			catch (Exception e)
			{
                DisplayException(e);
			}
			finally
			{
				// The reader is closed whether or not parsing failed.
				if (xmlr != null)
					xmlr.Close();
			}
			return xmlPath;
		}
		
		/// <summary>
		/// Loads the document and applies the pending static settings to it: connection override,
		/// vendor, macro values and scheduled output. Each setting is cleared right after use, so a
		/// later call starts empty unless settings are read again. Returns null when the security
		/// check fails.
		/// </summary>
		internal static ExternalFormatedDocument PrepareEGLDocument(string documentName)
		{
			ExternalFormatedDocument doc;
			// The file stream is closed as soon as the constructor returns.
			using (FileStream stream = new FileStream(documentName, FileMode.Open, FileAccess.Read))
				doc = new ExternalFormatedDocument(stream);
			// Only sources whose numeric type equals connectionType get the new connection, in
			// both measure and dimension spaces.
			if (connectionType > 0 && !string.IsNullOrEmpty(connectionString))
			{
				foreach (ExternalMeasureSpace space in doc.Spaces)
					foreach (ExternalSource source in space.Sources)
						if ((int)source.Type == connectionType)
							source.SourceConnection = connectionString;
				foreach (ExternalDimensionSpace dspace in doc.Dimensions)
					foreach (ExternalSource source in dspace.Sources)
						if ((int)source.Type == connectionType)
							source.SourceConnection = connectionString;
			}
			connectionString = null;
			if (!string.IsNullOrEmpty(vendorName))
				doc.Vendor = vendorName;
			vendorName = null;
			if (macros != null && macros.Count > 0)
			{
				foreach (ExternalParameter param in doc.Parameters)
					if (macros.ContainsKey(param.Name))
						param.Value = Evaluate(macros[param.Name]);
			}
			macros = null;
			// The scheduled output is applied here. BatchProcessing later applies its own output
			// argument, which replaces this one when it is not empty.
			if (!string.IsNullOrEmpty(outputSchedule))
				SetOutputFile(doc, outputSchedule);
			outputSchedule = null;
            // The security check runs after the connection override, so any ;Security= suffix in a
            // replaced connection is what gets checked.
            if (!SecurityAccess(doc)) {
                return null;
            }

            return doc;
		}

		/// <summary>
		/// Database source connections may end with ;Security=query. The suffix is removed from
		/// sources in both measure and dimension spaces, and each distinct remaining connection
		/// keeps the first query seen for it. Each query then runs through DbSecurityAccess, and
		/// any result other than 1 shows a localised notice with the document name and checksum and
		/// fails the check. Documents without such suffixes pass.
		/// </summary>
		private static bool SecurityAccess(ExternalFormatedDocument document)
		{
            string separator = ";Security=";
            Dictionary<string, string> security = new Dictionary<string, string>();
            foreach (ExternalMeasureSpace space in document.Spaces) {
                foreach (ExternalSource source in space.Sources) {
                    if (source.Type != ExternalSource.SourceType.Database) continue;
                    // A separator at index 0 is not treated as a suffix, since no connection text
                    // would remain before it.
                    int i = source.SourceConnection.IndexOf(separator);
                    if (i <= 0) continue;
                    string connectionString = source.SourceConnection.Substring(0, i);
                    // For "Data Source=x;Security=select 1", the connection is "Data Source=x" and
                    // the query is "select 1".
                    string securityQuery = source.SourceConnection.Substring(i + separator.Length);
                    // The connection is rewritten before any query runs, so sources stay stripped
                    // even when the check later fails.
                    source.SourceConnection = connectionString;
                    if (!security.ContainsKey(connectionString))
                        security.Add(connectionString, securityQuery);
                }
            }
            foreach (ExternalDimensionSpace space in document.Dimensions) {
                foreach (ExternalSource source in space.Sources) {
                    if (source.Type != ExternalSource.SourceType.Database) continue;
                    int i = source.SourceConnection.IndexOf(separator);
                    if (i <= 0) continue;
                    string connectionString = source.SourceConnection.Substring(0, i);
                    string securityQuery = source.SourceConnection.Substring(i + separator.Length);
                    source.SourceConnection = connectionString;
                    if (!security.ContainsKey(connectionString))
                        security.Add(connectionString, securityQuery);
                }
            }
            if (security.Count > 0) {
                // The checksum is computed once and passed to every query as its {Checksum} value.
                int checksum = Checksum(document);
                foreach (KeyValuePair<string, string> kv in security) {
                    int rc = DbSecurityAccess(kv.Key, kv.Value, document.Name, checksum);
                    if (rc != 1) {
                        DisplayMessage(Text.GetLocal(Assembly.GetExecutingAssembly(),"SecurityInfo", document.Name, checksum));
                        return false;
                    }
                }
            }
            return true;
		}

        /// <summary>
        /// Starts from the hash of the document name. For each database source in the measure
        /// spaces, it XORs in the hash of the source definition XOR the space id times 311. XOR
        /// makes the result independent of source order, and dimension spaces do not contribute.
        /// </summary>
        private static int Checksum(ExternalFormatedDocument document)
        {
            int checksum = document.Name.GetHashCode();
            foreach (ExternalMeasureSpace space in document.Spaces) {
                foreach (ExternalSource source in space.Sources) {
                    if (source.Type == ExternalSource.SourceType.Database)
                        checksum ^= source.SourceDefinition.GetHashCode() ^ (space.Id * 311);
                }
            }
            return checksum;
        }

        /// <summary>
        /// Expands placeholders in the query, runs it as a scalar command and returns the result as
        /// an integer. {Checksum} and {DocumentName} take the passed values, any other name is read
        /// from an environment variable, and unset names stay as written. Any failure, from opening
        /// the connection to converting the result, is shown as a message and returns 0, which the
        /// caller treats as a refusal.
        /// </summary>
        private static int DbSecurityAccess(string connectionString, string security, string documentName, int checksumCode)
        {
            int result = 0;
            System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString);
            try {
                int start = 0;
                // The loop continues only while a '{' is found past index 0.
                while ((start = security.IndexOf('{', start)) > 0) {
                    int end = security.IndexOf('}', start);
                    if (end - start > 1) {
                        string macroName = security.Substring(start + 1, end - start - 1);
                        string macroValue = null;
                        switch (macroName) {
                            case "Checksum":
                                macroValue = checksumCode.ToString();
                                break;
                            case "DocumentName":
                                macroValue = documentName;
                                break;
                            default:
                                macroValue = Environment.GetEnvironmentVariable(macroName);
                                break;
                        }
                        if (macroValue != null) {
                            // Quotes are doubled so the value fits inside an SQL string literal,
                            // for example Q1's sales becomes Q1''s sales.
                            macroValue = macroValue.Replace("'", "''");
                            security = security.Substring(0, start) + macroValue + security.Substring(end + 1);
                            // Scanning resumes after the inserted text, so braces inside a
                            // substituted value are not expanded again.
                            start += macroValue.Length;
                        }
                        else
                            start++;
                    } else {
                        // Empty braces, or a '{' with no '}' (end is -1), move the search to the
                        // last character of the query.
                        start = security.Length - 1;
                    }
                }
                connection.Open();
                System.Data.SqlClient.SqlCommand cmd = connection.CreateCommand();
                cmd.CommandText = security;
                // An empty result set makes ExecuteScalar return null, which Convert.ToInt32 turns
                // into 0.
                result = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex) {
                DisplayMessage(ex.Message);
            }
            // The connection is disposed after both success and failure, because the catch does
            // not rethrow.
            if (connection != null)
                connection.Dispose();
            return result;
        }

        /// <summary>
        /// Expands placeholders in the output path and picks the document type from its extension.
        /// {d} becomes the current date as yyyy-MM-dd, {t} the time as HH-mm-ss and {u} the user
        /// name, and any other {name} is replaced by the value of that document parameter. For
        /// example, C:\out\{Region}_{d}.pdf with Region set to North gives C:\out\North_, then the
        /// date, then .pdf, and sets type 4.
        /// </summary>
        internal static void SetOutputFile(ExternalFormatedDocument inputDoc, string outputFile)
        {
            if (string.IsNullOrEmpty(outputFile))
                return;
            if (outputFile.IndexOf(@"{d}") > 0)
                outputFile = outputFile.Replace(@"{d}", DateTime.Now.ToString("yyyy-MM-dd"));
            if (outputFile.IndexOf(@"{t}") > 0)
                outputFile = outputFile.Replace(@"{t}", DateTime.Now.ToString("HH-mm-ss"));
            if (outputFile.IndexOf(@"{u}") > 0)
                outputFile = outputFile.Replace(@"{u}", Environment.UserName);

            int start;
            // Each pass replaces the first remaining placeholder. An unmatched '{' stops the loop
            // and stays in the name.
            while ((start = outputFile.IndexOf('{')) >= 0) {
                int end = outputFile.IndexOf('}', start);
                if (end < 0)
                    break;
                string macroName = outputFile.Substring(start + 1, end - start - 1);
                string macroValue = inputDoc.Parameters.GetValue(macroName);
                outputFile = outputFile.Substring(0, start) + macroValue + outputFile.Substring(end + 1);
            }
            // An .i3egl output keeps a Cube or Report type and turns any other type into Cube.
            if (outputFile.EndsWith(".i3egl", StringComparison.OrdinalIgnoreCase) && inputDoc.DoumentType != (int)ExternalFormatedDocument.DocumentType.Cube && inputDoc.DoumentType != (int)ExternalFormatedDocument.DocumentType.Report)
                inputDoc.DoumentType = (int)ExternalFormatedDocument.DocumentType.Cube;
            // Only the check matching the extension sets a type. .xlsx and .csv share type 16.
            if (outputFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                inputDoc.DoumentType = 4;
            if (outputFile.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                inputDoc.DoumentType = 16;
            if (outputFile.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                inputDoc.DoumentType = 16;
            inputDoc.OutputFile = outputFile;
        }

        /// <summary>
        /// Runs one document without a window. args[1] is the document, or an .i3skgl configuration
        /// naming it; args[2] is the output path; later arguments are switches. Returns 0 on
        /// success, and -1 on too few arguments, a failed security check or any exception, which is
        /// printed to the console.
        /// </summary>
        static int BatchProcessing(string[] args)
		{
            // This is set first so that every error from here on goes to the console instead of a
            // message box.
            consoleProcessing = true;
            if (args.Length < 3)
                return -1;
            try
            {
                string documentName = args[1];
                // The configuration is read before the switches so that command-line values
                // overwrite it.
                if (string.Compare(Path.GetExtension(documentName), ".i3skgl", true) == 0)
                    documentName = ReadConfig(documentName);

                ParseArguments(args);

                ExternalFormatedDocument doc = PrepareEGLDocument(documentName);
                if (doc == null)
                    return -1;
                // This is applied after PrepareEGLDocument, so the output argument replaces any
                // scheduler output from the configuration.
                SetOutputFile(doc, args[2]);

                if (!string.IsNullOrEmpty(splitColumn))
                    doc.SplitColumn = splitColumn;
                // The summary type is handed over through a static on MainForm before processing
                // starts.
                MainForm.SummaryType = doc.Summary;
                ThreadedControl threadProc = new ThreadedControl(doc, null);
                threadProc.ExecuteShell = false;
                threadProc.ProcessingMethod();
                // A non-null trace means processing failed. It is thrown so the catch reports it
                // and returns -1.
                string errMessage = threadProc.ProcessingErrorTrace(true);
                if (errMessage != null)
                    throw (new Exception(errMessage));
                threadProc.AddControl();
            }
            catch (Exception ex)
            {
                DisplayException(ex);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Mails the document's output file when an SMTP server was configured. The subject is the
        /// document name, and the body is its description, a blank line, then one name = value line
        /// per parameter. Recipients come from smtpTo split on semicolons, with empty entries
        /// skipped.
        /// </summary>
        internal static void SendMail(ExternalFormatedDocument inputDoc)
        {
#region Send outputFile to addresses defined in EGL
            if (string.IsNullOrEmpty(smtpAddress))
                return;
            MailMessage mail = new MailMessage();
            if (!string.IsNullOrEmpty(smtpFrom))
                mail.From = new MailAddress(smtpFrom, "reporting plus");
            foreach (string email in (smtpTo ?? string.Empty).Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                mail.To.Add(new MailAddress(email));
            mail.Subject = inputDoc.Name;
            StringBuilder body = new StringBuilder(inputDoc.Description).AppendLine().AppendLine();
            foreach (ExternalParameter param in inputDoc.Parameters)
                body.Append(param.Name).Append(" = ").AppendLine(param.Value);
            mail.Body = body.ToString();
            // The attachment opens the output file, so that file must already exist when this
            // runs.
            mail.Attachments.Add(new Attachment(inputDoc.OutputFile));

            SmtpClient smtpClient = new SmtpClient();
            if (!string.IsNullOrEmpty(smtpAddress))
            {
                smtpClient.Host = smtpAddress;
                // The port stays at the SmtpClient default unless a positive one was given.
                if (smtpPort > 0)
                    smtpClient.Port = smtpPort;
                smtpClient.EnableSsl = smtpSSL;
                // Credentials are set only when a user was configured. The password may then still
                // be null.
                if (smtpAuthenticationUser != null) {
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = new NetworkCredential(smtpAuthenticationUser, smtpAuthenticationPassword);
                }
            }
            // Disposing both after sending releases the attachment's file and the client's
            // connection.
            using (mail)
            using (smtpClient)
                smtpClient.Send(mail);
#endregion Send outputFile to addresses defined in EGL
        }

        /// <summary>
        /// Turns a value of the form =y=m=d into date text and leaves other values unchanged. In
        /// every case, each comma followed by a space becomes a line break. Each of the three parts
        /// may use {Year}, {Month} and {Day} for today's values and is computed as a DataTable
        /// expression, so arithmetic is allowed.
        /// </summary>
        static string Evaluate(string expression)
        {
            if (!string.IsNullOrEmpty(expression) && expression[0] == '=') {
                // Empty parts are removed, so ==a==b=c still yields three tokens. Any count other
                // than three leaves the expression unchanged.
                string[] tokens = expression.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 3) {
                    int[] dateTokens = new int[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++) {
                        string token = tokens[i];
                        DateTime now = System.DateTime.Now;
                        token = token.Replace("{Year}", now.Year.ToString());
                        token = token.Replace("{Month}", now.Month.ToString());
                        token = token.Replace("{Day}", now.Day.ToString());
                        // An expression column on a one-row table evaluates the token. For
                        // example, {Month}-1 in month 7 becomes 7-1 and gives 6.
                        System.Data.DataTable dt = new System.Data.DataTable { Columns = { { "a", typeof(int), token } } };
                        System.Data.DataRow dr = dt.NewRow();
                        dt.Rows.Add(dr);
                        dateTokens[i] = Convert.ToInt32(dr[0]);
                    }
                    // The three results are passed in order to DatePoint, and its text replaces
                    // the expression.
                    expression = new InForum.Types.Time.DatePoint(dateTokens[0], dateTokens[1], dateTokens[2]).ToString();
                }
            }
            // This runs on every value, so "A, B" becomes A and B on separate lines.
            return expression.Replace(", ", "\n");
        }

		/// <summary>
		/// Receives UI-thread exceptions, which CatchException in Main routes here.
		/// </summary>
		static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			DisplayException(e.Exception);
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// ExceptionObject may not be an Exception. The cast then gives null, and
			// DisplayException does nothing.
			DisplayException(e.ExceptionObject as Exception);
		}

		/// <summary>
		/// Shows the message and stack trace, on the console in batch mode or in an error box
		/// otherwise. A null exception is ignored.
		/// </summary>
		static void DisplayException(Exception e)
		{
			if (e == null)
				return;
            if (consoleProcessing)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return;
            }
			MessageBox.Show(e.Message + "\n\n" + e.StackTrace, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

        /// <summary>
        /// Routes plain text the same way as DisplayException, titled Error in the message box.
        /// </summary>
        static void DisplayMessage(string message)
        {
            if (consoleProcessing)
            {
                Console.WriteLine(message);
                return;
            }
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
	}
}
