/*
 * Starts the application. It routes unhandled exceptions from the UI thread and the app domain to
 * an error message box and turns on visual styles. It then loads the application configuration and
 * runs the main form with the parsed command line only if the configuration reports itself usable;
 * otherwise it tells the user how to launch the program.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;


namespace ReportingPlusHost
{
	static class Program
	{
		/// <summary>
		/// Represents the main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main (string []args)
		{
			Application.ThreadException += new ThreadExceptionEventHandler (Application_ThreadException);
			// CatchException sends UI-thread exceptions to the ThreadException handler; this mode
			// must be set before any window is created.
			Application.SetUnhandledExceptionMode (UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler (CurrentDomain_UnhandledException);

			Application.EnableVisualStyles ();
			Application.SetCompatibleTextRenderingDefault (false);

			AppConfig appCfg = new AppConfig (Application.ExecutablePath, true);
			// run mode
			if (appCfg.IsConfigOK) {
				Application.Run (new MainForm (appCfg, ParseArguments (args)));
			} else {
				MessageBox.Show ("reporting plus has been launched in an improper way.\nPlease run the application with the repository.",
								 "Information",
								 MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		static void Application_ThreadException (object sender, ThreadExceptionEventArgs e)
		{
			DisplayException (e.Exception);
		}

		static void CurrentDomain_UnhandledException (object sender, UnhandledExceptionEventArgs e)
		{
			// ExceptionObject need not be an Exception; the cast then yields null and nothing is
			// shown.
			DisplayException (e.ExceptionObject as Exception);
		}

		static void DisplayException (Exception e)
		{
			if (e != null) 	MessageBox.Show (e.Message + "\n\n" + e.StackTrace, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		static AppCommandLineParam ParseArguments (string []args)
		{
			AppCommandLineParam ret = new AppCommandLineParam ();

			// A switch is "/" plus a case-insensitive letter, judged by the second character
			// alone, and takes the next argument as its value. {"/K", "abc", "/p", "pool"} sets
			// the key to abc and the pool path to pool. Other tokens are skipped, and a switch
			// with no argument after it sets nothing.
			for (int i = 0; i < args.Length; ) {
				string prm = args [i++];

				if ((prm.Length >= 2) && (prm [0] == '/')) {
					switch (Char.ToLower (prm [1])) {
						case 'k':
							if (i < args.Length) ret.ConnectionKey = args [i++];
							break;
						case 'p':
							if (i < args.Length) ret.ConnectionPoolPath = args [i++];
							break;
						default:
							break;
					}
				}
			}

			return ret;
		}
	}

	/// <summary>
	/// Defines parameters of Command line
	/// </summary>
	public class AppCommandLineParam
	{
		internal string ConnectionPoolPath;
		internal string ConnectionKey;
	}

}
