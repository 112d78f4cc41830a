using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ReportingPlusHost
{
    class HelperLibrary
    {
        /// <summary>
        /// Zapisywanie dokumentu XML do pliku
        /// </summary>
        internal static void SaveXmlDocument(XmlDocument docXml, string filePath)
        {
            XmlTextWriter writer = null;

            try
            {
                // The file is written as indented UTF-8 and overwritten if it exists.
                writer = new XmlTextWriter(filePath, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                docXml.WriteTo(writer);
            }
            catch (System.Exception ex)
            {
                // Errors are shown to the user, not rethrown, so callers cannot tell whether the
                // save succeeded.
                MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Close runs even after a failed write so the file handle is released.
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Check if the current user has write access to a file or folder.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>True if the current user may write; false otherwise or when the check fails</returns>
        internal static bool HasWriteAccess(string path)
        {
            // Any exception from the check, such as a missing path or denied ACL read, yields
            // false; where the ACL check is not supported, whether the file opens for writing.
            bool canWrite = false;
            CurrentUserSecurity security = new CurrentUserSecurity();
            try
            {
                canWrite = security.HasFileWriteAccess(path);
            }
            catch (System.PlatformNotSupportedException)
            {
                try
                {
                    using (System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Write))
                        canWrite = true;
                }
                catch
                {
                }
            }
            catch
            {

            }
            return canWrite;
        }


        #region Private classes

        /// <summary>
        /// This class allows you to determine whether or not the user running the application has write access
        /// </summary>
        class CurrentUserSecurity
        {
            WindowsIdentity _currentUser;
            WindowsPrincipal _currentPrincipal;

            public CurrentUserSecurity()
            {
                // Identity and principal are taken once per instance, so the checks reflect the
                // user running the process.
                _currentUser = WindowsIdentity.GetCurrent();
                _currentPrincipal = new WindowsPrincipal(_currentUser);
            }

            /// <summary>
            /// The function checks if the User has safety permissions
            /// </summary>
            /// <param name="filePath"></param>
            /// <returns></returns>
            internal bool HasFileWriteAccess(string filePath)
            {
                bool allow = false;
                bool inheritedAllow = false;
                bool inheritedDeny = false;

                FileSecurity fSecurity = System.IO.File.GetAccessControl(filePath);
                if (fSecurity == null) return false;

                // Both explicit and inherited rules are read, with identities as SIDs so they can
                // be compared with the user and group SIDs.
                AuthorizationRuleCollection collection = fSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                if (collection == null) return false;

                foreach (FileSystemAccessRule rule in collection)
                {
                    // A rule applies when it names the user directly or any group the user belongs
                    // to.
                    if (_currentUser.User.Equals(rule.IdentityReference) ||
                    _currentPrincipal.IsInRole((SecurityIdentifier)rule.IdentityReference))
                    {
                        if (rule.AccessControlType.Equals(AccessControlType.Deny))
                        {
                            // Only rules covering the full Write mask count; a rule granting part
                            // of Write is ignored.
                            if ((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write)
                            {
                                if (rule.IsInherited)
                                {
                                    inheritedDeny = true;
                                }
                                else
                                {
                                    // An explicit deny wins at once, regardless of any allow rule.
                                    return false;
                                }
                            }
                        }
                        else if (rule.AccessControlType.Equals(AccessControlType.Allow))
                        {
                            if ((rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write)
                            {
                                if (rule.IsInherited)
                                {
                                    inheritedAllow = true;
                                }
                                else
                                {
                                    allow = true;
                                }
                            }
                        }
                    }
                }

                // Precedence: explicit allow, then inherited deny over inherited allow; with no
                // matching allow the result is false.
                if (allow)
                {
                    return true;
                }
                else if (inheritedAllow)
                {
                    if (inheritedDeny)
                        return false;
                    else
                        return true;
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion Private classes

    }
}
