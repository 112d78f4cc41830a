using System;
using System.Windows.Forms;

namespace ReportingPlusHost
{
    /// <summary>
    /// Dialog that adds a scheduled task (.i3skgl) for a document.
    /// </summary>
    internal class DocumentSchedule : Form
    {
        private AppConfig config;

        internal DocumentSchedule(AppConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Returns true when a task was saved.
        /// </summary>
        internal bool Show(string documentPath)
        {
            return false;
        }
    }
}
