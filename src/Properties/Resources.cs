/*
 * Builds the program icon from an embedded .ico resource on every get; the stream is disposed once
 * the Icon has been made.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace LorriVo.Windows.Properties
{
    /// <summary>The program's embedded pictures.</summary>
    internal static class Resources
    {
        public static Icon appIcon
        {
            get
            {
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LorriVo.Windows.Properties.appIcon.ico")!;
                return new Icon(stream);
            }
        }
    }
}
