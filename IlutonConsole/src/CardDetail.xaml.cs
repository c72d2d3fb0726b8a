using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Interaction logic for CardDetail.xaml
    /// </summary>
    public partial class CardDetail : Window
    {
        /// <summary>
        /// Set once in the constructor, so only WindowsUser guards against a missing model.
        /// </summary>
        private CardDetailModel viewModel;

        /// <summary>
        /// User is selected
        /// </summary>
        public WindowUser WindowsUser => viewModel?.SelectedWindowsUser;
        /// <summary>
        /// Delete users when run the register screen
        /// </summary>
        public bool IsDelete => viewModel.IsDelete;

        /// <summary>
        /// Setting active to login by card
        /// </summary>
        public bool IsEnable => viewModel.IsEnable;
        
        /// <summary>
        /// Password
        /// </summary>
        public string Password => IsEnable ? viewModel.Password : "";


        /// <summary>
        /// listSID and securityIdentifier may be omitted; they are passed on as null.
        /// </summary>
        internal CardDetail(IlutonUser ilutonUser, bool isEnable, List<IlutonTagLicense> listTag,List<string> listSID=null, SecurityIdentifier securityIdentifier=null)
        {
            InitializeComponent();
            // The model must exist before it becomes the DataContext so the ComboBox and check
            // boxes bind to it. Password returns an empty string whenever card login is disabled.
            viewModel = new CardDetailModel(ilutonUser, isEnable, listTag, listSID, securityIdentifier);
            DataContext = viewModel;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            viewModel.Password = ((PasswordBox)sender).Password;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
