/*
 * Gets the icon Windows associates with a file through shell32's ExtractAssociatedIcon and returns
 * it as a bitmap, then releases the native icon handle.
 */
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

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        internal static System.Drawing.Image ExtractIcon(string filePath)
        {
            try
            {
                ushort iconIndex;
                StringBuilder sb = new StringBuilder(filePath);
                IntPtr handle = ExtractAssociatedIcon(IntPtr.Zero, sb, out iconIndex);
                try
                {
                    return System.Drawing.Icon.FromHandle(handle).ToBitmap();
                }
                finally
                {
                    // The bitmap is a copy, so the shell's icon handle is released here.
                    DestroyIcon(handle);
                }
            }
            catch
            {
            }
            // Any failure, such as an unusable handle, is swallowed, and a blank 16 by 16 bitmap
            // is returned so callers still get an image.
            return new System.Drawing.Bitmap(16, 16);
        }
    }
}
