using System.Drawing;
using System.Reflection;
using InForum.Resources;

namespace ReportingPlus.Properties
{
    /// <summary>
    /// Images and icons embedded in ReportingPlus.exe by file name.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Progress { get { return (Bitmap)Graphic.GetLocalImage(Assembly.GetExecutingAssembly(), "Progress.png"); } }

        internal static Bitmap NotActivated { get { return (Bitmap)Graphic.GetLocalImage(Assembly.GetExecutingAssembly(), "NotActivated.png"); } }

        internal static Icon ReportingPlus { get { return Graphic.GetLocalIcon32(Assembly.GetExecutingAssembly(), "ReportingPlus.ico"); } }
    }
}
