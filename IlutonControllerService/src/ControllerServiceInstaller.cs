/*
 * Lets installutil install the controller service, which InitializeComponent sets to run as
 * LocalSystem and start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Com.Ixrevio.Iluton
{
    [RunInstaller(true)]
    public partial class ControllerServiceInstaller : Installer
    {
        public ControllerServiceInstaller()
        {
            InitializeComponent();
        }
    }
}
