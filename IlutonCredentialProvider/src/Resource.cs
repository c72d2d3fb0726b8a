using System.Drawing;
using System.Resources;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// The strongly typed access to Resource.resx.
    /// </summary>
    internal class Resource
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get => resourceMan ?? (resourceMan = new ResourceManager("Com.Ixrevio.Iluton.Resource", typeof(Resource).Assembly));
        }

        /// <summary>
        /// The tile image.
        /// </summary>
        internal static Bitmap iLUTon
        {
            get => (Bitmap)ResourceManager.GetObject("iLUTon");
        }
    }
}
