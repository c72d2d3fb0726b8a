using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Com.Ixrevio.Iluton.Helpers;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// View model of wdMessageBox. The confirm button does what the message (Param.Loai) offers: lock
    /// the PC (UNLOCK), open the settings (CONFIG) or the driver help (SERIAL_PORT).
    /// </summary>
    public class MessageBoxModel : NotifyPropertyChanged
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger("MessageBoxModel");

        public event Action ExitEvent;

        public Parameters Param { get; }

        /// <summary>
        /// "yes" or "no" (BooleanConverter): "yes" stops the automatic configuration warning.
        /// </summary>
        public string DonotShowAgain { get; set; } = "no";

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public MessageBoxModel(Parameters param) : base(Application.Current)
        {
            Param = param;
            // Both commands end in Exit, so the "do not show again" choice is saved on confirm and
            // on cancel alike.
            ConfirmCommand = new CommandModel(Confirm);
            CancelCommand = new CommandModel(Exit);
        }

        private void Confirm()
        {
            // Any other Loai value only closes the box.
            switch (Param.Loai)
            {
                case "UNLOCK":
                    // A null LockController or MainWindow skips the action, and the box still
                    // closes.
                    Param.LockController?.LockWindow();
                    break;
                case "CONFIG":
                    Param.MainWindow?.Show();
                    break;
                case "SERIAL_PORT":
                    ScanningUserModel.OpenFileSuport(ScanAllElementsState.ERROR_SERIAL_DRIVER, "CheckSerialDriver.pdf", Properties.Settings.Default.Language.ToUpper());
                    break;
            }
            Exit();
        }

        private void Exit()
        {
            try
            {
                // The choice is written only when the checkbox was shown. A write failure is
                // logged and the box still closes.
                if (Param.ShowAgainVisible == Visibility.Visible)
                {
                    File.WriteAllText(ConfigurationHelper.FileConfigDiaglog, DonotShowAgain);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            ExitEvent?.Invoke();
        }

        public void ChangeLanguage()
        {
            UpdateLanguage(this);
        }
    }
}
