// The window's picture: the art is missing, so WS0000001.png beside this file is a blank
// 600x114 placeholder, embedded in the program and read here.
using System.Drawing;

namespace UDGate.Properties
{
    internal static class Resources
    {
        internal static Bitmap WS0000001
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("UDGate.Properties.WS0000001.png")); }
        }
    }
}
