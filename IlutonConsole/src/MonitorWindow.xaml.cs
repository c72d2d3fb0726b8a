/*
 * Provides the monitor window, which has a lazily created shared instance and two panels, a
 * monitor view and a scan view, switched from a side menu. It re-raises the scan control's
 * information and lock events as its own events, and passes the values and states it is given down
 * to the monitor and scan controls. Most of these entry points catch and log any exception instead
 * of passing it to the caller. Closing the window only hides it, so the same instance keeps its
 * state and can be shown again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    public partial class MonitorWindow : Window
    {
        static IlutonLogger logger = IlutonLogger.GetLogger("MonitorWindow", "2.0.11");

        private static MonitorWindow instance;

        public event Action RequestGetInfo;
        public event Action AdjudgeLockIsTrue;
        public static MonitorWindow Instance
        {
            get
            {
                // The instance is created on first access and cleared again only in Window_Closed.
                if (instance == null) instance = new MonitorWindow();
                return instance;
            }
        }
        private MonitorModel viewModel = new MonitorModel();

        public MonitorWindow()
        {
            InitializeComponent();
            try
            {
                // If wiring the scan control's events fails, the error is logged and DataContext
                // stays unset.
                scan.RequetGetInfo += Scan_RequetGetInfo;
                scan.AdjudgeLockIsTrue += Scan_AdjudgeLockIsTrue;
                DataContext = viewModel;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Both the view model and the scan control are refreshed so that all displayed texts
        /// change language together.
        /// </summary>
        public void UpdateLanguage()
        {
            viewModel.ChangeLanguage();
            scan.ChangeLanguage();
        }

        private void Scan_AdjudgeLockIsTrue()
        {

            AdjudgeLockIsTrue?.Invoke();
        }

        private void Scan_RequetGetInfo()
        {
            try
            {
                // The event is invoked without a null check; any exception, including one from a
                // handler, is logged and not rethrown.
                RequestGetInfo.Invoke();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void GetAllParams(Parameters param)
        {
            try
            {
                // The values go only to the monitor panel, while ExecuteGetInfo passes them to the
                // scan panel.
                monitor.GetParamValue(param);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void ExecuteGetInfo(Parameters param)
        {
            try
            {
                scan.GetParamValues(param);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        public void SetUnlockByIluton(bool state)
        {
            try
            {
                scan.SetUnlockByIluton(state);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        public void SetCardOnline(bool state)
        {
            try
            {
                scan.SetCardOnline(state);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        public void SetPasswordAndAutologinStatus(bool statusPassword, bool statusAutologin, bool bShowMessage, Window mainWindow)
        {

            // Unlike the other setters this call is not wrapped in a try block, so exceptions
            // reach the caller.
            scan?.SetPasswordAndAutologinStatus(statusPassword, statusAutologin, bShowMessage, mainWindow);
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); }
            catch (Exception ex) { logger.Error(ex.ToString()); }
        }

        private void ListViewMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = ListViewMenu.SelectedIndex;
            // The cursor moves before the panels switch; for any index other than 0 or 1 the panel
            // heights stay unchanged.
            MoveCursorMenu(index);
            switch (index)
            {
                case 0:
                    // A star height gives a panel all the remaining space, and a height of "0"
                    // hides the other one.
                    viewModel.MonitorHeight = "*";
                    viewModel.ScanHeight = "0";
                    break;
                case 1:
                    viewModel.MonitorHeight = "0";
                    viewModel.ScanHeight = "*";
                    break;
            }
        }

        private void MoveCursorMenu(int index)
        {
            TrainsitionigContentSlide.OnApplyTemplate();
            // Each menu item is 60 units tall below a 100-unit header, so index 0 puts the cursor
            // at 100 and index 1 at 160.
            GridCursor.Margin = new Thickness(0, 100 + (60 * index), 0, 0);

        }

        #region Close window
        private void Window_Closed(object sender, EventArgs e)
        {
            instance = null;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Cancelling the close and hiding the window keeps the shared instance alive for
                // the next display.
                e.Cancel = true;
                this.Hide();
            }
            catch (Exception ex) { logger.Error(ex.ToString()); }
        }
        #endregion
    }
}
