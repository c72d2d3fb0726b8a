using System.Windows.Controls;

namespace Com.Ixrevio.Iluton.IlutonConsole.Windows
{
    /// <summary>
    /// The balloon the tray icon shows for the licence expiry alerts.
    /// </summary>
    public partial class IlutonBalloonTip : UserControl
    {
        public IlutonBalloonTip()
        {
            InitializeComponent();
        }

        public string BalloonMsg
        {
            get => textMessage.Text;
            set => textMessage.Text = value;
        }
    }
}
