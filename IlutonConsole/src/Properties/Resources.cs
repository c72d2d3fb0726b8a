/*
 * Typed access to the console's embedded resources: four bitmaps and four byte arrays. Every read
 * goes through one shared ResourceManager and calls GetObject again, so nothing is cached here.
 */
using System.Drawing;
using System.Resources;

namespace Com.Ixrevio.Iluton.IlutonConsole.Properties
{
    /// <summary>
    /// Images of the monitor form and the help documents it writes out (Resources.resx).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The base name must match the embedded .resources name, or the first read throws
        /// MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("Com.Ixrevio.Iluton.IlutonConsole.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Each getter casts whatever GetObject returns: a missing name gives null, and an entry of
        /// another type throws InvalidCastException.
        /// </summary>
        internal static Bitmap defense => (Bitmap)resourceManager.GetObject(nameof(defense));
        internal static Bitmap ilutoncard32 => (Bitmap)resourceManager.GetObject(nameof(ilutoncard32));
        internal static Bitmap scan => (Bitmap)resourceManager.GetObject(nameof(scan));
        internal static Bitmap check => (Bitmap)resourceManager.GetObject(nameof(check));
        internal static byte[] CheckService => (byte[])resourceManager.GetObject(nameof(CheckService));
        internal static byte[] CheckSerialDriver => (byte[])resourceManager.GetObject(nameof(CheckSerialDriver));
        internal static byte[] CheckSerialDriver_JP => (byte[])resourceManager.GetObject(nameof(CheckSerialDriver_JP));
        internal static byte[] CheckSerialDriver_EN => (byte[])resourceManager.GetObject(nameof(CheckSerialDriver_EN));
    }
}
