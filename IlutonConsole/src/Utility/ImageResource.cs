using System.Drawing;

namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    /// <summary>
    /// The tray icons: Connected while the card's dongle works, Disconnected otherwise. Both are blank
    /// placeholders (Resources/blank.ico).
    /// </summary>
    public static class ImageResource
    {
        public static Icon Connected { get; } = Load();
        public static Icon Disconnected { get; } = Load();

        private static Icon Load()
        {
            using (var stream = typeof(ImageResource).Assembly.GetManifestResourceStream("Com.Ixrevio.Iluton.IlutonConsole.Resources.blank.ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
