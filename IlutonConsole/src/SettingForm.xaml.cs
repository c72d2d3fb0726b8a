/*
 * Runs the tray-resident settings window. It binds to a SettingFormModel taken from its
 * DataContext, shows device connection in the tray icon, and shows delayed expiration balloons
 * through two BackgroundWorkers. Windows session and power events lock and release through the
 * view model, then shut the app down. Closing the window only hides it until ViewModel_Exit clears
 * IsWorking. The shutdown that method queues on the dispatcher then disposes the tray icon and
 * ends the application. The alert handlers write the shared alertmsg and daysbeforeexpired fields,
 * which the workers read later.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using Com.Ixrevio.Iluton.IlutonConsole.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Interaction logic for SettingForm.xaml
    /// </summary>
    public partial class SettingForm : Window
    {
        private const byte STATE_WORKING = 0X02;
        /// <summary>
        /// Stays true until ViewModel_Exit runs; while true, Window_Closing cancels the close and
        /// hides the window instead.
        /// </summary>
        bool IsWorking = true;
        BackgroundWorker showbeforealert;
        BackgroundWorker showafteralert;
        int daysbeforeexpired;
        string alertmsg;

        public SettingForm()
        {
            InitializeComponent();

            IconNotifier.Icon = Utility.ImageResource.Disconnected;

            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);

            showbeforealert = new BackgroundWorker();
            showbeforealert.DoWork += Showbeforealert_DoWork;

            showafteralert = new BackgroundWorker();
            showafteralert.DoWork += Showafteralert_DoWork;

            //Define events
            var ViewModel = this.DataContext as SettingFormModel;
            // DataContext is read right after InitializeComponent, so the markup must already have
            // set it; if it is not a SettingFormModel, no model events are hooked and the icon
            // stays Disconnected.
            if (ViewModel != null)
            {
                ViewModel.ConnectDeviceChanged += new Action<bool>(ViewModel_ConnectDeviceChanged);
                ViewModel.Exit += new Action(ViewModel_Exit);
                ViewModel._3MonthBeforExpire += new Action<int>(ViewModel__3MonthBeforExpire);
                ViewModel._3MonthAfterExpire += new Action(ViewModel__3MonthAfterExpire);
                ViewModel.MainWindow = this;
                IconNotifier.Icon = ViewModel.IsDeviceWorking ? Utility.ImageResource.Connected : Utility.ImageResource.Disconnected;
            }
        }

        /// <summary>
        /// At logoff or shutdown, the workstation is reported as locked only when CheckSIDUnlock
        /// returns true; nothing is released or exited here.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            var ViewModel = this.DataContext as SettingFormModel;
            if (ViewModel != null)
            {
                if (ViewModel.CheckSIDUnlock())
                    ViewModel.SendLocked();
            }
        }

        /// <summary>
        /// Waits 10 seconds, then builds and shows the balloon through Dispatcher.Invoke, because
        /// after the await the code runs off the UI thread. It reads alertmsg only at that moment,
        /// so a later write by the other alert handler wins.
        /// </summary>
        private async void Showafteralert_DoWork(object sender, DoWorkEventArgs e)
        {
            await Task.Delay(10000);

            this.Dispatcher.Invoke((Action)(() =>
            {
                var baloontip = new IlutonBalloonTip();
                baloontip.BalloonMsg = alertmsg;
                IconNotifier.ShowCustomBalloon(baloontip, System.Windows.Controls.Primitives.PopupAnimation.Scroll, 1000000);
            }));
        }

        private async void Showbeforealert_DoWork(object sender, DoWorkEventArgs e)
        {
            await Task.Delay(10000);

            this.Dispatcher.Invoke((Action)(() =>
            {
                var baloontip = new IlutonBalloonTip();
                // alertmsg is used as a format string: with 30 in daysbeforeexpired, a {0}
                // placeholder in it becomes 30.
                baloontip.BalloonMsg = string.Format(alertmsg, daysbeforeexpired);
                IconNotifier.ShowCustomBalloon(baloontip, System.Windows.Controls.Primitives.PopupAnimation.Scroll, 1000000);
            }));
        }

        private void ViewModel__3MonthAfterExpire()
        {
            var ViewModel = this.DataContext as SettingFormModel;
            if (ViewModel != null)
            {
                alertmsg = ViewModel.Message3MonthsAfterExpiration;
                // A worker still marked busy is not started again, but the message field above has
                // already been overwritten.
                if (showafteralert.IsBusy) return;
                showafteralert.RunWorkerAsync();
            }
        }

        private void ViewModel__3MonthBeforExpire(int obj)
        {
            var ViewModel = this.DataContext as SettingFormModel;
            if (ViewModel != null)
            {
                daysbeforeexpired = obj;
                alertmsg = ViewModel.Message3MonthsBeforeExpiration;
                if (showbeforealert.IsBusy) return;
                showbeforealert.RunWorkerAsync();
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Before suspend, the model reports the lock and then releases, and the app exits even
            // when no view model is bound.
            if (e.Mode == PowerModes.Suspend)
            {
                var ViewModel = this.DataContext as SettingFormModel;
                if (ViewModel != null)
                {
                    ViewModel.SendLocked();
                    ViewModel.Release();
                }
                ViewModel_Exit();
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Only a console disconnect is handled; unlike suspend, no lock is sent before
            // Release.
            if (e.Reason == SessionSwitchReason.ConsoleDisconnect)
            {
                var ViewModel = this.DataContext as SettingFormModel;
                if (ViewModel != null)
                    ViewModel.Release();
                ViewModel_Exit();
            }
        }

        private void ViewModel_Exit()
        {
            IsWorking = false;
            // IsWorking is cleared first so the window can really close; the ?. makes this a no-op
            // without an Application, and the icon is disposed before Shutdown on the dispatcher
            // thread.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                IconNotifier.Dispose();
                System.Windows.Application.Current.Shutdown();
            });
        }

        private void ViewModel_ConnectDeviceChanged(bool state)
        {
            IconNotifier.Icon = state ? Utility.ImageResource.Connected : Utility.ImageResource.Disconnected;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsWorking)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            var ViewModel = this.DataContext as SettingFormModel;
            // Hides the window once rendered when at least one user exists and Expired is false;
            // otherwise it stays visible.
            if (ViewModel != null && ViewModel.IlutonUsers.Count > 0 && !ViewModel.Expired)
                this.Hide();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Toggling Topmost brings the window to the front without keeping it above others; the
            // 100 ms sleep blocks the UI thread between the two settings.
            this.Topmost = true;
            Thread.Sleep(100);
            this.Topmost = false;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var ViewModel = this.DataContext as SettingFormModel;
                if (ViewModel != null)
                {
                    // Exactly one dropped file goes to AddIluFile; more than one shows a message
                    // instead, and non-file data is ignored.
                    if (files.Length == 1)
                    {
                        ViewModel.AddIluFile(files[0]);
                    }
                    else MessageBox.Show(ViewModel.MessageDonotDropMoreFiles);
                }
            }
        }
    }
}
