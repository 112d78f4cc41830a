using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace ReportingPlusHost
{
    [SuppressUnmanagedCodeSecurity]
    internal static class SafeNativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "ExtractAssociatedIcon", CharSet = CharSet.Auto)]
        private static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, StringBuilder lpIconPath, out ushort lpiIcon);

        /// <summary>
        /// Never throws; returns an empty 16x16 bitmap when the shell call fails.
        /// </summary>
        internal static System.Drawing.Image ExtractIcon(string filePath)
        {
            try
            {
                ushort iconIndex;
                StringBuilder sb = new StringBuilder(filePath);
                return System.Drawing.Icon.FromHandle(ExtractAssociatedIcon(IntPtr.Zero, sb, out iconIndex)).ToBitmap();
            }
            catch
            {
            }
            return new System.Drawing.Bitmap(16, 16);
        }
    }
}
