namespace BCReport.Properties
{
    using System.Drawing;
    using System.Resources;

    // The analyzer pictures of Properties/Resources.resx, shown as panel backgrounds.
    internal class Resources
    {
        private static ResourceManager resourceMan = new ResourceManager("BCReport.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap BC7000cs
        {
            get { return (Bitmap)resourceMan.GetObject("BC7000cs"); }
        }

        internal static Bitmap bc_8000
        {
            get { return (Bitmap)resourceMan.GetObject("bc_8000"); }
        }

        internal static Bitmap bc6000cs
        {
            get { return (Bitmap)resourceMan.GetObject("bc6000cs"); }
        }
    }
}
