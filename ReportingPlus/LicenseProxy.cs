/*
 * Keeps per-vendor license rights and usage counters for the current Windows user under two
 * registry keys, and exchanges requests with a licensing web service. GetLicense builds one cached
 * LicenseInfo per vendor from the stored license and renews it from the server when it is more
 * than seven days old. NotifyActivity maps a document type to one of five counters and returns the
 * matching right. Requests are encrypted records of machine, user, vendor and counters.
 * ApplyLicense decrypts replies with the machine id, checks them, copies five rights and subtracts
 * the activity already reported.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Collections.Generic;
using Microsoft.Win32;
using InForum.Certificate;

namespace ReportingPlus
{
    /// <summary>
    /// Current proxy functions
    /// </summary>
    class LicenseProxy
    {
        // Machine identifier used in license requests
        private string MachineId;

        // Usage counters index
        private const int STATS_CUBE = 0;
        private const int STATS_REPORT = 1;
        private const int STATS_PDF = 2;
        private const int STATS_XLSX = 3;
        private const int STATS_OTHER = 4;

        // Document types
        private const int DOC_PDF = 4;
        /// <summary>
        /// Only these four document codes have their own counter; NotifyActivity counts every other
        /// code under STATS_OTHER.
        /// </summary>
        private const int DOC_REPORT = 10;
        private const int DOC_DESIGN = 11;
        private const int DOC_XLSX = 16;

        // Stats with current user
        private const string REGISTRY_STATS = @"Software\Classes\I3EGL\Stats";

        // Licenses with current user
        private const string REGISTRY_LICENSES = @"Software\Classes\I3EGL\Licenses";

        // Information about all used vendors
        private Dictionary<string, LicenseInfo> StatsInfo;

        /// <summary>
        /// Instantiate activity and usage counters
        /// </summary>
        internal LicenseProxy(string appPath)
        {
            // Caches one LicenseInfo per vendor id for the life of this proxy; GetLicense adds
            // each entry on first use.
            StatsInfo = new Dictionary<string, LicenseInfo>();
            // MachineId has to be set before any request is built or license applied, because it
            // is written into requests and used as the key in ApplyLicense.
            MachineId = GetMachineId();
            SetAssociation(".i3egl", "I3EGL", "\"" + appPath + "\"");
        }

        /// <summary>
        /// Get machine registry identifier
        /// </summary>
        private string GetMachineId()
        {
            // First, machine guid is persistent
            string res = null;
            try
            {
                // If the key or value is missing, the exception is swallowed and the machine name
                // is used instead.
                RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Cryptography");
                res = k.GetValue("MachineGuid") as string;
                k.Dispose();
            }
            catch
            {
            }
            if (!String.IsNullOrEmpty(res))
            {
                return res;
            }

            // Second, a machine name
            return Environment.MachineName;
        }

        /// <summary>
        /// Associate application with extension
        /// </summary>
        private void SetAssociation(string extension, string keyName, string appPath)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + keyName);
                RegistryKey iconKey = key.CreateSubKey("DefaultIcon");
                string icon = iconKey.GetValue("") as string;

                // Link not found, update registry
                if (icon == null || !icon.StartsWith(appPath))
                {
                    RegistryKey openKey = key.CreateSubKey("Shell").CreateSubKey("Open").CreateSubKey("Command");
                    // The shell replaces %1 with the path of the file being opened.
                    openKey.SetValue("", appPath + " \"%1\"");
                    openKey.Close();

                    RegistryKey extKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + extension);
                    extKey.SetValue("", keyName);
                    extKey.Dispose();

                    iconKey.SetValue("", appPath + ",0");
                }
                iconKey.Dispose();
                key.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get license for vendor
        /// </summary>
        internal LicenseInfo GetLicense(string vendorId)
        {
            LicenseInfo license;
            if (StatsInfo.TryGetValue(vendorId, out license))
            {
                return license;
            }

            StatsInfo.Add(vendorId, license = new LicenseInfo(vendorId));
            try
            {
                RegistryKey k = Registry.CurrentUser.OpenSubKey(REGISTRY_LICENSES);
                if (k != null)
                {
                    // The value name is the vendor id's GetHashCode formatted as uppercase hex,
                    // the same label that StoreActivity and ApplyLicense write.
                    byte[] buf = k.GetValue(vendorId.GetHashCode().ToString("X")) as byte[];
                    if (buf != null)
                    {
                        // A 4-byte value holds only a rights date as a day number; any longer
                        // value is a stored license reply, which is applied without writing it
                        // back.
                        if (buf.Length == 4)
                        {
                            // The old license format
                            license.RightsDate = BitConverter.ToInt32(buf, 0);
                        }
                        else
                        {
                            // New license format
                            ApplyLicense(buf, license, false);
                        }
                    }
                    k.Dispose();
                }
            }
            catch
            {
            }

            // Update licenses if there are more than a week elapsed
            int delta = (int)DateTime.UtcNow.ToOADate() - license.RightsDate;
            // If the refresh does not return this vendor, every right becomes 1 while the delta is
            // 60 days or less and 2 beyond that.
            if (delta > 7 && RegisterLicense(license, false) != vendorId)
            {
                // No internet link ...
                for (int n = 0; n < license.Rights.Length; n++)
                {
                    license.Rights[n] = (byte)(delta > 60 ? 2 : 1);
                }
            }
            return license;
        }

        /// <summary>
        /// Notify some activity for a specific document type and get license rights
        /// </summary>
        /// <param name="vendorId">Vendor unique identifier</param>
        /// <param name="documentType">Type of document</param>
        /// <returns>License right</returns>
        internal int NotifyActivity(string vendorId, int documentType)
        {
            // On first use of a vendor in this process, GetLicense may contact the server.
            LicenseInfo license = GetLicense(vendorId);
            int type;
            switch (documentType)
            {
                case DOC_DESIGN:
                    type = STATS_CUBE;
                    break;
                case DOC_REPORT:
                    type = STATS_REPORT;
                    break;
                case DOC_PDF:
                    type = STATS_PDF;
                    break;
                case DOC_XLSX:
                    type = STATS_XLSX;
                    break;
                default:
                    type = STATS_OTHER;
                    break;
            }
            // The counter index also indexes Rights, so each document category has its own right.
            return license.NotifyActivity(type);
        }

        /// <summary>
        /// Write all statisitcs changes to registry
        /// </summary>
        internal void StoreActivity()
        {
            try
            {
                int now = (int)DateTime.UtcNow.ToOADate();
                RegistryKey k = Registry.CurrentUser.CreateSubKey(REGISTRY_LICENSES);
                foreach (KeyValuePair<string, LicenseInfo> v in StatsInfo)
                {
                    // Each cached vendor dated today or earlier triggers a server registration.
                    // Only when that returns null is the 4-byte date written, and only if no value
                    // exists yet under that label.
                    if (v.Key != null && now >= v.Value.RightsDate && RegisterLicense(v.Value, false) == null)
                    {
                        string label = v.Key.GetHashCode().ToString("X");
                        if (k.GetValue(label) == null)
                        {
                            k.SetValue(label, BitConverter.GetBytes(v.Value.RightsDate), RegistryValueKind.Binary);
                        }
                    }
                }
                k.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Register new license
        /// </summary>
        internal string RegisterLicense(LicenseInfo license, bool showMessage)
        {
            // Server activation
            byte[] buffer = null;
            try
            {
                // The request is built inside the try, so any failure here or in the service call
                // leaves buffer null.
                byte[] request = GetVendorRequest(license.VendorId);
                LicenseEngine.LicenseEngine lic = new LicenseEngine.LicenseEngine();
                lic.Url = "https://licensing.example/LicenseEngine.asmx";
                lic.Credentials = CredentialCache.DefaultCredentials;
                lic.Proxy = WebRequest.GetSystemWebProxy();
                if (lic.Proxy != null)
                {
                    lic.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                buffer = lic.GetLicense(request);
            }
            catch (Exception e)
            {
                if (showMessage)
                {
                    MessageBox.Show(e.Message);
                }
            }

            // ApplyLicense is called even when buffer is null. Decrypting null then fails inside
            // its try, which sets every right to 2 and returns null.
            return ApplyLicense(buffer, license, true);
        }

        /// <summary>
        /// Get registration key from current machine
        /// </summary>
        internal byte[] GetVendorRequest(string vendorId)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8);
                // The layout is a leading Int32 101, then length-prefixed UTF-8 strings for
                // machine, user and vendor, then five Int32 counters. ApplyLicense reads replies
                // that start with the same shape.
                w.Write((int)101);
                w.Write(MachineId);
                w.Write(Environment.UserName);
                w.Write(vendorId);
                RegistryKey k = Registry.CurrentUser.CreateSubKey(REGISTRY_STATS);
                byte[] buf = k.GetValue(vendorId) as byte[];
                if (buf == null)
                {
                    // Missing counters are sent as five zeros.
                    buf = new byte[20];
                }
                int[] stats = new int[5];
                // Counters are stored as five Int32 values in 20 bytes in machine byte order;
                // BlockCopy turns them back into the int array.
                Buffer.BlockCopy(buf, 0, stats, 0, buf.Length);
                for (int n = 0; n <= STATS_OTHER; n++)
                {
                    w.Write(stats[n]);
                }
                k.Dispose();
            }
            catch
            {
            }
            // The bytes are encrypted even if the try failed part way, and then hold only what was
            // written before the error.
            return Encrypt(ms.ToArray(), "REQUEST_KEY_PLACEHOLDER");
        }

        /// <summary>
        /// Reset registry counters and apply license records
        /// </summary>
        internal string ApplyLicense(byte[] content, LicenseInfo license, bool saveToRegistry)
        {
            string vendorId = null;
            try
            {
                // The machine id is the decryption key, so a reply built for another machine
                // doesn't decode here. The leading Int32 is read and ignored.
                BinaryReader r = new BinaryReader(new MemoryStream(Decrypt(content, MachineId)), Encoding.UTF8);
                r.ReadInt32();
                string machine, user;
                machine = r.ReadString();
                user = r.ReadString();
                vendorId = r.ReadString();
                int lDate = r.ReadInt32();
                // A reply is rejected when its machine differs, or when the caller's LicenseInfo
                // names a vendor and the reply names another one. A LicenseInfo with a null or
                // empty VendorId accepts any vendor.
                if (machine != MachineId || (!String.IsNullOrEmpty(license.VendorId) && license.VendorId != vendorId))
                {
                    // Security error
                    for (int n = 0; n < license.Rights.Length; n++)
                    {
                        license.Rights[n] = 2;
                    }
                    vendorId = null;
                }
                else
                {
                    // Five rights bytes follow the date, one per counter index.
                    for (int n = 0; n <= STATS_OTHER; n++)
                    {
                        license.Rights[n] = r.ReadByte();
                    }
                }

                if (saveToRegistry && vendorId != null)
                {
                    // License has been accepted, set valid License
                    RegistryKey k = Registry.CurrentUser.CreateSubKey(REGISTRY_LICENSES);
                    // The whole encrypted reply is stored, and GetLicense later applies it again
                    // with saveToRegistry false.
                    k.SetValue(vendorId.GetHashCode().ToString("X"), content, RegistryValueKind.Binary);
                    k.Dispose();

                    // Update counters if any
                    int[] reqStats = new int[5];
                    for (int n = 0; n <= STATS_OTHER; n++)
                    {
                        reqStats[n] = r.ReadInt32();
                    }
                    RegistryKey sk = Registry.CurrentUser.CreateSubKey(REGISTRY_STATS);
                    byte[] buf = sk.GetValue(vendorId) as byte[];
                    if (buf != null)
                    {
                        int[] loadedStats = new int[5];
                        Buffer.BlockCopy(buf, 0, loadedStats, 0, buf.Length);

                        // Subtract activity which has been already included in request
                        for (int n = 0; n <= STATS_OTHER; n++)
                        {
                            // Each stored counter is reduced by what the server already saw, with
                            // a floor of zero. For example, 12 stored against 10 reported leaves
                            // 2, and 3 against 10 leaves 0.
                            if (loadedStats[n] > reqStats[n])
                            {
                                loadedStats[n] -= reqStats[n];
                            }
                            else
                            {
                                loadedStats[n] = 0;
                            }
                        }

                        buf = new byte[loadedStats.Length * 4];
                        Buffer.BlockCopy(loadedStats, 0, buf, 0, buf.Length);
                        sk.SetValue(vendorId, buf, RegistryValueKind.Binary);
                    }

                    sk.Dispose();
                }
                // RightsDate comes from the reply even after a machine or vendor mismatch,
                // although null is then returned.
                license.RightsDate = lDate;
                return vendorId;
            }
            catch
            {
                // Security error
                for (int n = 0; n < license.Rights.Length; n++)
                {
                    license.Rights[n] = 2;
                }
            }
            return null;
        }

        /// <summary>
        /// Encode buffer with key
        /// </summary>
        public static byte[] Encrypt(byte[] buffer, string key)
        {
            MemoryStream ms = new MemoryStream();
            using (KeyStream kr = new KeyStream(ms, System.Security.Cryptography.CryptoStreamMode.Write, key))
            {
                kr.Write(buffer, 0, buffer.Length);
                kr.Close();
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Decode buffer with key
        /// </summary>
        public static byte[] Decrypt(byte[] buffer, string key)
        {
            using (KeyStream ks = new KeyStream(new MemoryStream(buffer), System.Security.Cryptography.CryptoStreamMode.Read, key))
            {
                // The plain text is read with a single Read call into a buffer 32 bytes larger
                // than the input, then trimmed to the count that call returned.
                byte[] data = new byte[buffer.Length + 32];
                int size = ks.Read(data, 0, data.Length);
                byte[] arr = new byte[size];
                Array.Copy(data, arr, arr.Length);
                return arr;
            }
        }

        /// <summary>
        /// One license information about specific vendor
        /// </summary>
        internal class LicenseInfo
        {
            internal string VendorId;
            internal int RightsDate;
            internal byte[] Rights;

            /// <summary>
            /// Instantiate license info base
            /// </summary>
            internal LicenseInfo(string vendorId)
            {
                VendorId = vendorId;
                // A new entry is dated today, with all five rights at zero until a license is
                // applied.
                RightsDate = (int)DateTime.UtcNow.ToOADate();
                Rights = new byte[5];
            }

            /// <summary>
            /// Notify activity and return License right
            /// </summary>
            internal int NotifyActivity(int docType)
            {
                try
                {
                    RegistryKey k = Registry.CurrentUser.CreateSubKey(REGISTRY_STATS);
                    byte[] buf = k.GetValue(VendorId) as byte[];
                    if (buf != null)
                    {
                        // The counter for docType sits at byte offset 4 × docType; for example,
                        // STATS_XLSX (3) uses bytes 12 to 15. On a vendor's first activity a
                        // zeroed 20-byte block is written instead, so that activity is not
                        // counted.
                        int[] t = new int[1] { BitConverter.ToInt32(buf, 4 * docType) + 1 };
                        Buffer.BlockCopy(t, 0, buf, 4 * docType, 4);
                    }
                    else
                    {
                        buf = new byte[20];
                    }
                    k.SetValue(VendorId, buf, RegistryValueKind.Binary);
                    k.Dispose();
                }
                catch
                {
                }
                // The right is returned even if the registry update failed; docType must lie
                // between 0 and 4.
                return Rights[docType];
            }
        }
    }
}
