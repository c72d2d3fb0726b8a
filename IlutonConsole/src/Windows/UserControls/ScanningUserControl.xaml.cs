/*
 * Binds a view to its own ScanningUserModel and re-raises the model's RequestGetInfo and
 * AdjudgeLockIsTrue events as RequetGetInfo and AdjudgeLockIsTrue. Callers push state into it with
 * GetParamValues and the Set methods. Exceptions in construction, in the relays and in most
 * setters are logged rather than thrown.
 */
using Com.Ixrevio.Iluton.IlutonConsole.Utility;
using System;
using System.Windows;
using System.Windows.Controls;
namespace Com.Ixrevio.Iluton.IlutonConsole.Windows.UserControls
{
    /// <summary>
    ///     Interaction logic for ScanningUserControl.xaml
    /// </summary>
    public partial class ScanningUserControl : UserControl
    {
        private ScanningUserModel model;
        public event Action RequetGetInfo;
        public event Action AdjudgeLockIsTrue;
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(ScanningUserControl), "2.0.11");
        public ScanningUserControl()
        {
            InitializeComponent();

            // If ScanningUserModel construction fails, model stays null and DataContext is left
            // unset; later calls that run inside a try block then log the resulting error.
            try
            {
                model = new ScanningUserModel();

                model.RequestGetInfo += Model_RequestGetInfo;
                model.AdjudgeLockIsTrue += Model_AdjudgeLockIsTrue;

                this.DataContext = model;
                
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        private void Model_AdjudgeLockIsTrue()
        {
            try
            {
                // Exceptions thrown by subscribers are logged here, so they do not propagate back
                // into the model.
                AdjudgeLockIsTrue?.Invoke();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        private void Model_RequestGetInfo()
        {
            try
            {
                RequetGetInfo?.Invoke();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void GetParamValues(Parameters param)
        {
            try
            {
                // The window and lock controller are assigned before the status calls below, and
                // the password status is applied with bShowMessage set to false, so this refresh
                // asks for no message.
                model.MainWindow = param.MainWindow;
                model.LockController = param.LockController;
                
                model.SetDongleConnection(param.DongleIsConnection);
                model.SetPasswordAndAutologinStatus(param.PasswordIsOk, param.AutoLoginIsOk, false, param.MainWindow);
                model.SetNamedPipe(param.NamedPipeConnection);

                // Signal data goes in last, after the connection, password and named pipe states
                // are set.
                model.HandleRSSIReceived(param.RSSI, param.Voltage, param.WorkStationState);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void SetUnlockByIluton(bool state)
        {
            try
            {
                
                model.SetUnlockByIluton(state);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void SetCardOnline(bool state)
        {
            try
            {
                model.SetCardOnline(state);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void SetPasswordAndAutologinStatus(bool statusPassword, bool statusAutologin, bool bShowMessage, Window mainWindow)
        {
            // The ?. makes this a no-op when model construction failed; unlike the other setters,
            // this call has no try block.
            model?.SetPasswordAndAutologinStatus(statusPassword, statusAutologin, bShowMessage, mainWindow);
        }

        public void ChangeLanguage()
        {
            model.ChangeLanguage();
        }
    }
}
