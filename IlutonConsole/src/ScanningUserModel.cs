/*
 * Runs a step-by-step system diagnostic for a WPF console view. A one-second Windows Forms timer
 * walks a state machine through seven checks in order: service, serial port, USB dongle, card,
 * password, auto-login and unlock. As each step becomes current its label turns black; on success
 * it turns blue and shows a check mark, and on failure it turns red. Most checks only read boolean
 * flags that outside code pushes in through the public Set methods and HandleRSSIReceived, while
 * the service and serial-port checks query the service manager and WMI live. Every scan ends, on
 * the first failure or after full success, in a modal dialog built on one shared Parameters
 * object, and then all indicators are reset to idle.
 */
using Com.Ixrevio.Iluton.IlutonConsole.Utility;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.IO;
using System.Management;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// View model for the scan screen. Each bindable setter stores its value and calls
    /// OnPropertyChanged with a hard-coded name, so a renamed property must also have its string
    /// changed or the view will stop updating.
    /// </summary>
    public class ScanningUserModel : NotifyPropertyChanged
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger("ScanningUserModel", "2.0.11");
        /// <summary>
        /// Both paths are static and built once from the common application data folder.
        /// WriteConfigWarning writes to warningFile and GetWarningConfig reads it, so text written
        /// by one is what the other compares against "Disable".
        /// </summary>
        private static string warningFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon\\";
        private static string warningFile = warningFolder + "config_warning.config";

        /// <summary>
        /// One check-mark visibility per diagnostic row. ScanResetAll hides them all, and
        /// handleCheckAllState makes a row's mark visible only when that row's step passes.
        /// </summary>
        private Visibility _ButtonScanVisiblity;
        private Visibility _ServiceCheckVisibility;
        private Visibility _SerialPortCheckVisibility;
        private Visibility _UsbCheckVisibility;
        private Visibility _CardCheckVisibility;
        private Visibility _ConfigCheckVisibility;
        private Visibility _UnlockCheckVisibility;

        /// <summary>
        /// One label color per row. Each row goes through defaultColor at reset, blackColor while
        /// its step is current, then blueColor on pass or redColor on fail.
        /// </summary>
        private string _ServiceLabelColor;
        private string _SerialPortLabelColor;
        private string _UsbLabelColor;
        private string _CardLabelColor;
        private string _ConfigLabelColor;
        private string _UnlockLabelColor;
        private string defaultColor = "#FFA9A9A9";
        private string blackColor = "#000000";
        private string blueColor = " #8080ff";
        private string redColor = "#ff3333";

        private Window _MainWindow;
        private string _config = "No";

        private bool scanStatus = false;

        /// <summary>
        /// A single Parameters instance is reused for every dialog this class shows. A field set
        /// for one dialog, such as LockController, MainWindow or DonotShowAgainText, stays set for
        /// later dialogs unless a later case overwrites it.
        /// </summary>
        private Parameters _param = new Parameters();

        /// <summary>
        /// Status flags read by the timer steps. They are written from outside through
        /// SetNamedPipe, SetUnlockByIluton, SetDongleConnection, SetCardOnline,
        /// SetPasswordAndAutologinStatus and HandleRSSIReceived. A step uses whatever value its
        /// flag holds on the tick that reaches it.
        /// </summary>
        private bool NamedPipeConnection = false;
        private bool IsUnlockByIluton = false;
        private bool DongleIsConnection = false;
        private bool CardIsOnline = false;
        private bool PasswordIsOk = false;
        private bool AutoLoginIsOk = false;
        private bool EnableCheckPassword = true;
        private bool EnableAutoWarningPassword = true;
        /// <summary>
        /// IDLE_SCAN_SATE means no scan is running. Scan starts a scan only from this state and
        /// ScanResetAll returns to it, so a second Scan call during a run does nothing.
        /// </summary>
        private ScanAllElementsState scanState = ScanAllElementsState.IDLE_SCAN_SATE;

        /// <summary>
        /// A Windows Forms timer raises Tick through the creating thread's message loop. That is
        /// why handleCheckAllState can set bound properties and open dialogs directly.
        /// </summary>
        private System.Windows.Forms.Timer timerCheckAllElements;
        /// <summary>
        /// Ticks counted since the last step passed or since the scan started. Reaching
        /// CONSTANTS.TIMEOUT_SCAN_ELEMENTS_S forces a reset, even if a step is still pending.
        /// </summary>
        private int checkTimeoutCount;

        public ICommand ScanCommand { get; }

        private IlutonLockController _LockController;

        /// <summary>
        /// HandleRSSIReceived negates this value to compare it with an unsigned byte: -(-95) gives
        /// a threshold of 95.
        /// </summary>
        private const int RSSI_INVALID_VALUE = -95;

        /// <summary>
        /// Scan hides this button while a run is in progress and ScanResetAll shows it again.
        /// </summary>
        public Visibility ButtonScanVisiblity
        {
            get { return _ButtonScanVisiblity; }
            set
            {
                _ButtonScanVisiblity = value;
                OnPropertyChanged("ButtonScanVisiblity");
            }
        }
        public Visibility ServiceCheckVisibility
        {
            get { return _ServiceCheckVisibility; }
            set
            {
                _ServiceCheckVisibility = value;
                OnPropertyChanged("ServiceCheckVisibility");
            }
        }
        public Visibility SerialPortCheckVisibility
        {
            get { return _SerialPortCheckVisibility; }
            set
            {
                _SerialPortCheckVisibility = value;
                OnPropertyChanged("SerialPortCheckVisibility");
            }
        }
        public Visibility UsbCheckVisibility
        {
            get { return _UsbCheckVisibility; }
            set
            {
                _UsbCheckVisibility = value;
                OnPropertyChanged("UsbCheckVisibility");
            }
        }
        public Visibility CardCheckVisibility
        {
            get { return _CardCheckVisibility; }
            set
            {
                _CardCheckVisibility = value;
                OnPropertyChanged("CardCheckVisibility");
            }
        }
        public Visibility ConfigCheckVisibility
        {
            get { return _ConfigCheckVisibility; }
            set
            {
                _ConfigCheckVisibility = value;
                OnPropertyChanged("ConfigCheckVisibility");
            }
        }
        public Visibility UnlockCheckVisibility
        {
            get { return _UnlockCheckVisibility; }
            set
            {
                _UnlockCheckVisibility = value;
                OnPropertyChanged("UnlockCheckVisibility");
            }
        }


        /// <summary>
        /// This class only ever assigns one of the four color fields to these label colors.
        /// </summary>
        public string ServiceLabelColor
        {
            get { return _ServiceLabelColor; }
            set
            {
                _ServiceLabelColor = value;
                OnPropertyChanged("ServiceLabelColor");
            }
        }
        public string SerialPortLabelColor
        {
            get { return _SerialPortLabelColor; }
            set
            {
                _SerialPortLabelColor = value;
                OnPropertyChanged("SerialPortLabelColor");
            }
        }
        public string UsbLabelColor
        {
            get { return _UsbLabelColor; }
            set
            {
                _UsbLabelColor = value;
                OnPropertyChanged("UsbLabelColor");
            }
        }
        public string CardLabelColor
        {
            get { return _CardLabelColor; }
            set
            {
                _CardLabelColor = value;
                OnPropertyChanged("CardLabelColor");
            }
        }
        public string ConfigLabelColor
        {
            get { return _ConfigLabelColor; }
            set
            {
                _ConfigLabelColor = value;
                OnPropertyChanged("ConfigLabelColor");
            }
        }
        public string UnlockLabelColor
        {
            get { return _UnlockLabelColor; }
            set
            {
                _UnlockLabelColor = value;
                OnPropertyChanged("UnlockLabelColor");
            }
        }



        /// <summary>
        /// Each attribute entry is a language code and a colon followed by the text for that
        /// language. The property itself is a plain auto-property.
        /// </summary>
        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Check the iLUTon Controller Services",
            "jp:" +"iLUTon Controller Serviceプログラムを確認します。",
            })]
        public string ScanningUserServiceTooltip
        {
            get; set;

        }
        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Check your Serial Port on your computer",
            "jp:" +"SerialPortの接続を確認します。",
            })]
        public string ScanningUserSerialPortTooltip
        {
            get; set;

        }
        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Check the connection between USB Dongle and iLUTon",
            "jp:" +"iLUTonとiLUTonUSBの接続を確認します。",
            })]
        public string ScanningUserUsbDongleTooltip
        {
            get; set;

        }
        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Check the connection between your card and iLUTon",
            "jp:" +"iLUTonとカードの接続を確認します。",
            })]
        public string ScanningUserIlutonCardTooltip
        {
            get; set;

        }
        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Check the configuration setting",
            "jp:" +"iLUTonの設定を確認します。",
            })]
        public string ScanningUserConfigSettingTooltip
        {
            get; set;

        }
        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Check the Unlock solution on your computer",
            "jp:" +"iLUTonで自動ログインの確認 \n PCのログイン方法を確認してください。",
            })]
        public string ScanningUserUnlockTooltip
        {
            get; set;
        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Do you have any problem?",
            "jp:" +"システム診断を開始します",
            })]
        public string ScanningUserProplemItem
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Click the buton \"Scan\" now",
            "jp:" +"Scanボタンを押してください",
            })]
        public string ScanningUserScanClickItem
        {
            get; set;

        }


        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Scan completed.\nIf you have any question, contact us!",
            "jp:" +"スキャンが完了しました。\nご不明な点がありましたら、管理者にお問い合わせください",
            })]
        public string MessageScanCompleteSuccess
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"There was a problem with iLUTon Services.\nPlease contact the Admin for support",
            "jp:" +"iLUTonServiceプログラムに問題が発生しました。\n管理者にお問い合わせください。",
            })]
        public string MessageScanServiceError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"There was a problem with Serial Port.\nPlease re-plug the USB Dongle and update the drive and contact the Admin for support if the error is remaining",
            "jp:" +"SerialPortに問題が発生しました。PCのSerialPortを確認してください。問題が解 決できない場合は管理者にお問い合わせください。",
            })]
        public string MessageScanSerialPortError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"There was a problem with USB Dongle.\nPlease re-plug the USB Dongle and check it again and contact the Admin for support if the error is remaining",
            "jp:" +"USBに問題が発生しました。iLUTonUSBの接続状態を確認してください。\n問題が解決できない場合は管理者にお問い合わせください。",
            })]
        public string MessageScanUsbDongleError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Connection error between Card and Luton.\nPlease press to \"I\" character on your card to restart and connect again and contact the Admin for support if the error is remaining",
            "jp:" +"カードに問題が発生しました。iLUTonの　【i】の部分にあるボタンに1秒間押してください。\n問題が解決できない場合は管理者にお問い合わせください。",
            })]
        public string MessageScanCardError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Your Password was changed.\nPlease update Your Password in Console",
            "jp:" +"ログインパスワードが変更されています。iLUTonの設定画面より、変更されたパスワードを入力して保存してください。",
            })]
        public string MessageScanPasswordChanged
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"The Auto Login has disabled.\n Please enable Auto Login feature in Console",
            "jp:" +"iLUTonでの自動ログインが無効になっています。\niLUTonの設定画面より自動ログイン機能にチェックを入れて保存してください。",
            })]
        public string MessageScanAutoLoginError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Your password was changed or Auto Login feature was disabled.\nPlease go to Console and update the password and enable the Auto Login feature",
            "jp:" +"ログインパスワードが変更されたか、自動ログイン機能が無効になっています。\niLUTonの設定画面より、変更されたパスワードを入力するか自動ログイン機能にチェックを入れて保存してください。",
            })]
        public string MessageScanConfigError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"You do not unlock your computer by iLUTon.\nPlease lock your computer and unlock by iLUTon Card",
            "jp:" +"パソコンを手動でWindowsロックしてから再度iLUTonカードでログインしてください。",
            })]
        public string MessageScanUnlockError
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Unlock warning",
            "jp:" +"iLUTonで自動ロックが出来ません。",
            })]
        public string MessageScanUnlockErrorCaption
        {
            get; set;

        }

        [MultiLanguageAttribute(Resource = new string[] {
            "en:" +"Do not show again",
            "jp:" +"次回は表示しない",
            })]
        public string DoNotShowAgain
        {
            get; set;

        }


        /// <summary>
        /// Raised once at the start of each scan, before the timer is started.
        /// </summary>
        public event Action RequestGetInfo;

        public Window MainWindow { get => _MainWindow; set => _MainWindow = value; }
        public IlutonLockController LockController { get => _LockController; set => _LockController = value; }
        public ICommand ShowDialogCommand { get; set; }

        /// <summary>
        /// The setter saves the settings straight away, so a language change persists without a
        /// separate save call.
        /// </summary>
        protected override string AppSettingLanguage
        {
            get => Properties.Settings.Default.Language;
            set
            {
                Properties.Settings.Default.Language = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Constructor, run in this order: point log output at a per-domain, per-user console log
        /// file, apply the language, create the timer, then reset the indicators. The timer must
        /// exist before ScanResetAll, because ScanResetAll calls Stop on it. ScanCommand is
        /// assigned last, so it stays null if an earlier step throws; the exception is logged, not
        /// rethrown.
        /// </summary>
        public ScanningUserModel() : base(System.Windows.Application.Current)
        {
            try
            {
                IlutonLoggerFile.SetSource("console-" + Environment.UserDomainName + "-" + Environment.UserName + ".log");
                UpdateLanguage(this);
                timerCheckAllElementsInit();
                ScanResetAll();
                ScanCommand = new CommandModel(Scan);
            }catch (Exception e)
            {
                logger.Error(e.ToString());
            }


        }

        /// <summary>
        /// Re-applies the language to this instance's attributed properties, for use after the
        /// language setting has changed.
        /// </summary>
        public void ChangeLanguage()
        {
            UpdateLanguage(this);
        }
        /// <summary>
        /// Returns the screen and the state machine to idle: shows the Scan button, hides every
        /// check mark, greys every label, stops the timer and sets scanState to idle. Any exception
        /// is logged, and scanState is then left as it was.
        /// </summary>
        private void ScanResetAll()
        {
            try
            {
                ButtonScanVisiblity = Visibility.Visible;
                ServiceCheckVisibility = Visibility.Hidden;
                SerialPortCheckVisibility = Visibility.Hidden;
                UsbCheckVisibility = Visibility.Hidden;
                CardCheckVisibility = Visibility.Hidden;
                ConfigCheckVisibility = Visibility.Hidden;
                UnlockCheckVisibility = Visibility.Hidden;

                ServiceLabelColor = defaultColor;
                SerialPortLabelColor = defaultColor;
                UsbLabelColor = defaultColor;
                CardLabelColor = defaultColor;
                ConfigLabelColor = defaultColor;
                UnlockLabelColor = defaultColor;
                ButtonScanVisiblity = Visibility.Visible;

                // The timer is stopped before scanState goes back to idle, so no further tick acts
                // on a scan that has been reset.
                timerCheckAllElements.Stop();
                scanState = ScanAllElementsState.IDLE_SCAN_SATE;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
            
        }
        /// <summary>
        /// Command handler for the Scan button. It starts a run only when idle, and ignores the
        /// call in every other state.
        /// </summary>
        private void Scan(object param)
        {
            try
            {
                if (scanState == ScanAllElementsState.IDLE_SCAN_SATE)
                {
                    scanStatus = true;
                    ButtonScanVisiblity = Visibility.Hidden;
                    // The first tick a second from now runs the service check. checkTimeoutCount
                    // restarts at zero so the timeout measures this run only.
                    scanState = ScanAllElementsState.CHECK_SERVICE_RUNNING;
                    checkTimeoutCount = 0;
                    ServiceLabelColor = blackColor;
                    RequestGetInfo();

                    timerCheckAllElements.Start();
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
            
        }
        /// <summary>
        /// Takes a signal reading from the card link and updates CardIsOnline. It always sets
        /// IsUnlockByIluton to true first, including when the workstation-state branch returns
        /// early.
        /// </summary>
        public void HandleRSSIReceived(byte rssi, int voltage, byte workStationState)
        {
            try
            {
                IsUnlockByIluton = true;
                // A workstation not unlocked by the system always counts as card offline, whatever
                // the rssi value.
                if (workStationState == CONSTANTS.ENUM_WORDSTATION_NOT_UNLOCK_BY_ILUTON)
                {
                    CardIsOnline = false;
                    return;
                }
                else
                {
                    // With the threshold at 95, a byte rssi of 95 or more sets CardIsOnline to
                    // false, and 94 or less sets it to true and greys the card label. For example,
                    // rssi 60 gives online and rssi 200 gives offline.
                    if (rssi >= -RSSI_INVALID_VALUE)
                    {
                        CardIsOnline = false;
                    }
                    else
                    {
                        CardIsOnline = true;
                        CardLabelColor = defaultColor;
                    }
                }
            }catch (Exception e)
            {
                logger.Error(e.ToString());
            }
            
        }

        public event Action AdjudgeLockIsTrue;

        /// <summary>
        /// Creates the timer disabled with a 1000 ms interval and wires handleCheckAllState to its
        /// Tick. It also loads the configuration-warning setting from disk.
        /// </summary>
        private void timerCheckAllElementsInit()
        {
            try
            {
                timerCheckAllElements = new System.Windows.Forms.Timer();
                timerCheckAllElements.Interval = 1000;
                timerCheckAllElements.Enabled = false;
                timerCheckAllElements.Tick += new EventHandler(handleCheckAllState);
                // GetWarningConfig returns false only when the warning file holds exactly
                // "Disable".
                EnableAutoWarningPassword = GetWarningConfig();
            }catch (Exception e)
            {
                logger.Error(e.ToString());
            }
            
        }

        /// <summary>
        /// Runs one step of the scan per tick. A check step either passes, setting its label blue,
        /// showing its mark, zeroing the counter, setting the next label black and advancing, or
        /// fails into the matching ERROR state. The ERROR state or ALL_ELEMENTS_OK shows its dialog
        /// on the next tick and moves to CHECK_ALL_DONE. A clean run is: service, serial driver,
        /// dongle, card, password, auto-login, unlock, all OK, done.
        /// </summary>
        private void handleCheckAllState(object sender, EventArgs e)
        {
            try
            {
                string language = Properties.Settings.Default.Language.ToUpper();
                if (!language.Equals("JP")) language = "EN";
                switch (scanState)
                {
                    case ScanAllElementsState.CHECK_SERVICE_RUNNING:
                        // Both the running service and NamedPipeConnection are required. The flag
                        // is read after CheckIlutonService returns, because && evaluates left to
                        // right.
                        if (CheckIlutonService() && NamedPipeConnection)
                        {
                            ServiceLabelColor = blueColor;
                            ServiceCheckVisibility = Visibility.Visible;
                            checkTimeoutCount = 0;
                            SerialPortLabelColor = blackColor;
                            scanState = ScanAllElementsState.CHECK_SERIAL_DRIVER;
                        }
                        else
                        {
                            ServiceLabelColor = redColor;
                            scanState = ScanAllElementsState.ERROR_START_SERVICE;

                        }
                        break;

                    case ScanAllElementsState.CHECK_SERIAL_DRIVER:
                        // CheckSerialPort is not wrapped in its own try. A WMI exception falls to
                        // this method's catch, so scanState stays CHECK_SERIAL_DRIVER and the
                        // check retries on each tick until the timeout resets the scan.
                        if (CheckSerialPort())
                        {
                            SerialPortLabelColor = blueColor;
                            SerialPortCheckVisibility = Visibility.Visible;
                            checkTimeoutCount = 0;
                            UsbLabelColor = blackColor;
                            scanState = ScanAllElementsState.CHECK_USB_DONGLE;
                        }
                        else
                        {
                            SerialPortLabelColor = redColor;
                            scanState = ScanAllElementsState.ERROR_SERIAL_DRIVER;
                        }
                        break;

                    case ScanAllElementsState.CHECK_USB_DONGLE:
                        // The dongle and card steps only read flags set elsewhere; nothing here
                        // queries the hardware.
                        if (DongleIsConnection)
                        {
                            UsbLabelColor = blueColor;
                            UsbCheckVisibility = Visibility.Visible;
                            checkTimeoutCount = 0;
                            CardLabelColor = blackColor;
                            scanState = ScanAllElementsState.CHECK_ILUTON_CARD;
                        }
                        else
                        {
                            UsbLabelColor = redColor;
                            scanState = ScanAllElementsState.ERROR_USB_DONGLE;
                        }
                        break;
                    case ScanAllElementsState.CHECK_ILUTON_CARD:

                        if (CardIsOnline)
                        {
                            CardLabelColor = blueColor;
                            CardCheckVisibility = Visibility.Visible;
                            checkTimeoutCount = 0;
                            ConfigLabelColor = blackColor;
                            scanState = ScanAllElementsState.CHECK_PASSWORD_CHANGED;
                        }
                        else
                        {
                            CardLabelColor = redColor;
                            scanState = ScanAllElementsState.ERROR_ILUTON_CARD;
                        }
                        break;

                    // The password and auto-login steps both drive the Config row's label and
                    // check mark, so the Config row turns blue only after both pass. If one fails,
                    // the row turns red.
                    case ScanAllElementsState.CHECK_PASSWORD_CHANGED:
                        if (PasswordIsOk)
                        {
                            ConfigLabelColor = blueColor;
                            ConfigCheckVisibility = Visibility.Visible;
                            checkTimeoutCount = 0;
                            UnlockLabelColor = blackColor;
                            scanState = ScanAllElementsState.CHECK_AUTO_LOGIN;
                        }
                        else
                        {
                            ConfigLabelColor = redColor;
                            scanState = ScanAllElementsState.ERROR_PASSWORD_CHANGED;
                        }
                        break;
                    case ScanAllElementsState.CHECK_AUTO_LOGIN:
                        if (AutoLoginIsOk)
                        {
                            // On success the unlock label is set black again, although the
                            // password step has already set it black.
                            ConfigLabelColor = blueColor;
                            ConfigCheckVisibility = Visibility.Visible;
                            checkTimeoutCount = 0;
                            UnlockLabelColor = blackColor;
                            scanState = ScanAllElementsState.CHECK_UNLOCK_BY_ILUTON;
                        }
                        else
                        {
                            ConfigLabelColor = redColor;
                            scanState = ScanAllElementsState.ERROR_AUTO_LOGIN;
                        }
                        break;

                    case ScanAllElementsState.CHECK_UNLOCK_BY_ILUTON:
                        // This step does not zero checkTimeoutCount, so the count carried from the
                        // auto-login step keeps rising through the final ticks.
                        if (IsUnlockByIluton)
                        {
                            UnlockLabelColor = blueColor;
                            UnlockCheckVisibility = Visibility.Visible;
                            scanState = ScanAllElementsState.ALL_ELEMENTS_OK;
                        }
                        else
                        {
                            UnlockLabelColor = redColor;

                            scanState = ScanAllElementsState.ERROR_UNLOCK_BY_ILUTON;
                        }
                        break;
                    case ScanAllElementsState.ALL_ELEMENTS_OK:
                        {
                            // scanState is set to CHECK_ALL_DONE before the dialog opens. After
                            // ShowDialog returns, the check at the end of this method therefore
                            // resets the screen on the same tick.
                            scanState = ScanAllElementsState.CHECK_ALL_DONE;
                            _param.MessageType = "SUCCESS";
                            _param.ActionCancelText = "OK";
                            _param.ActionCancelVisible = Visibility.Visible;
                            _param.ActionConfirmText = "";
                            _param.ActionConfirmVisible = Visibility.Hidden;
                            _param.MessageCaption = "Scan completed";
                            _param.MessageText = MessageScanCompleteSuccess;
                            _param.Loai = "SUCCESS";
                            _param.ShowAgainVisible = Visibility.Collapsed;
                            ShowMessage();
                            break;
                        }
                    // Each ERROR case fills every field of the shared _param that the dialog uses
                    // for its buttons and text, then shows the dialog. Loai tags which failure the
                    // dialog is for.
                    case ScanAllElementsState.ERROR_START_SERVICE:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        _param.MessageType = "ERROR";
                        _param.ActionCancelText = "Ok";
                        _param.ActionCancelVisible = Visibility.Visible;
                        _param.ActionConfirmText = "";
                        _param.ActionConfirmVisible = Visibility.Hidden;
                        _param.MessageCaption = "Service errors";
                        _param.MessageText = MessageScanServiceError;
                        _param.Loai = "SERVICE";
                        _param.ShowAgainVisible = Visibility.Collapsed;
                        ShowMessage();

                        break;
                    case ScanAllElementsState.ERROR_SERIAL_DRIVER:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        _param.MessageType = "ERROR";
                        _param.ActionCancelText = "OK";
                        _param.ActionCancelVisible = Visibility.Visible;
                        // Only this error enables a second, confirm button, labelled "Update
                        // Driver".
                        _param.ActionConfirmText = "Update Driver";
                        _param.ActionConfirmVisible = Visibility.Visible;
                        _param.MessageCaption = "Error Serial Port";
                        _param.MessageText = MessageScanSerialPortError;
                        _param.Loai = "SERIAL_PORT";
                        _param.ShowAgainVisible = Visibility.Collapsed;
                        ShowMessage();
                        break;
                    case ScanAllElementsState.ERROR_USB_DONGLE:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        _param.MessageType = "ERROR";
                        _param.ActionCancelText = "Ok";
                        _param.ActionCancelVisible = Visibility.Visible;
                        _param.ActionConfirmText = "";
                        _param.ActionConfirmVisible = Visibility.Hidden;
                        _param.MessageCaption = "Error USB Dongle";
                        _param.MessageText = MessageScanUsbDongleError;
                        _param.Loai = "DONGLE";
                        _param.ShowAgainVisible = Visibility.Collapsed;
                        ShowMessage();
                        break;
                    case ScanAllElementsState.ERROR_ILUTON_CARD:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        _param.MessageType = "ERROR";
                        _param.ActionCancelText = "Ok";
                        _param.ActionCancelVisible = Visibility.Visible;
                        _param.ActionConfirmText = "";
                        _param.ActionConfirmVisible = Visibility.Hidden;
                        _param.MessageCaption = "Error iLuton Card";
                        _param.MessageText = MessageScanCardError;
                        _param.Loai = "CARD";
                        _param.ShowAgainVisible = Visibility.Collapsed;
                        ShowMessage();
                        break;
                    case ScanAllElementsState.ERROR_PASSWORD_CHANGED:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        // Before ShowWarningPassword runs, PasswordIsOk and AutoLoginIsOk are
                        // overwritten with the values held on _param. If both come back true, no
                        // dialog is shown.
                        EnableAutoWarningPassword = false;
                        AutoLoginIsOk = _param.AutoLoginIsOk;
                        PasswordIsOk = _param.PasswordIsOk;
                        ShowWarningPassword();
                        break;
                    case ScanAllElementsState.ERROR_AUTO_LOGIN:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        EnableAutoWarningPassword = false;
                        AutoLoginIsOk = _param.AutoLoginIsOk;
                        PasswordIsOk = _param.PasswordIsOk;
                        ShowWarningPassword();
                        break;
                    // Here the confirm button is the visible one and cancel is collapsed. The lock
                    // controller is handed to the dialog through _param, and it stays there for
                    // later dialogs.
                    case ScanAllElementsState.ERROR_UNLOCK_BY_ILUTON:
                        scanState = ScanAllElementsState.CHECK_ALL_DONE;
                        _param.MessageType = "ERROR";
                        _param.ActionCancelText = "Cancel";
                        _param.ActionCancelVisible = Visibility.Collapsed;
                        _param.ActionConfirmText = "OK";
                        _param.ActionConfirmVisible = Visibility.Visible;
                        _param.MessageCaption = MessageScanUnlockErrorCaption;
                        _param.MessageText = MessageScanUnlockError;
                        _param.Loai = "UNLOCK";
                        _param.ShowAgainVisible = Visibility.Collapsed;
                        _param.LockController = _LockController;
                        ShowMessage();
                        break;
                }
                // checkTimeoutCount counts ticks since the last pass. For example, a step whose
                // flag stays false fails at once, but a retrying serial check that throws on every
                // tick resets the scan when the count reaches CONSTANTS.TIMEOUT_SCAN_ELEMENTS_S. A
                // run that reaches CHECK_ALL_DONE resets immediately.
                checkTimeoutCount++;
                if (checkTimeoutCount >= CONSTANTS.TIMEOUT_SCAN_ELEMENTS_S || scanState == ScanAllElementsState.CHECK_ALL_DONE)
                {
                    ScanResetAll();
                }
            }catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            
        }

        /// <summary>
        /// Shows the dialog configured by the current _param. The calling tick handler does not
        /// continue until ShowDialog returns, and any exception is logged.
        /// </summary>
        private void ShowMessage()
        {
            try
            {
                wdMessageBox.GetInstace(_param).Topmost = true;
                wdMessageBox.GetInstace(_param).Topmost = false;
                wdMessageBox.GetInstace(_param).ShowDialog();
            } 
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
            
        }
        /// <summary>
        /// Shows the configuration warning only when the password or auto-login flag is false; if
        /// both are true it returns without a dialog. It also sets the main window, the "do not
        /// show again" option and the "Update now" action on the shared _param, and these stay set
        /// for later dialogs.
        /// </summary>
        private void ShowWarningPassword()
        {
            try
            {
                if(AutoLoginIsOk && PasswordIsOk)
                {
                    return;
                }
                _param.MainWindow = _MainWindow;
                _param.ActionCancelVisible = Visibility.Visible;
                _param.ActionConfirmVisible = Visibility.Visible;
                _param.ShowAgainVisible = Visibility.Visible;
                _param.MessageType = "ERROR";
                _param.MessageCaption = "Configuration error";
                _param.ActionCancelText = "Cancel";
                _param.ActionConfirmText = "Update now";
                _param.MessageText = MessageScanConfigError;
                _param.DonotShowAgainText = DoNotShowAgain;
                _param.Loai = "CONFIG";
                ShowMessage();
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Looks up the service by its exact ServiceName among all installed services. It returns
        /// true only if the service exists and is Running; a missing service, any other status or a
        /// lookup exception gives false.
        /// </summary>
        private bool CheckIlutonService()
        {
            try
            {
                ServiceController sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "Iluton Controller Service");
                if (sc != null && sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    return true;
                }
                NamedPipeConnection = true;
                return false;
            }catch (Exception e)
            {
                logger.Error(e.ToString());
                return false;
            }
            
        }
        /// <summary>
        /// Records whether the named-pipe link is up. The service step requires this to be true.
        /// </summary>
        public void SetNamedPipe(bool status)
        {
            NamedPipeConnection = status;
        }
        /// <summary>
        /// When the unlock flag goes from true to false, this first runs HandleRSSIReceived with
        /// the not-unlocked workstation state, which forces CardIsOnline to false. It then stores
        /// the new status. A change from false to true, or a repeated value, only stores the
        /// status.
        /// </summary>
        public void SetUnlockByIluton(bool status)
        {
            if (IsUnlockByIluton == true)
            {
                if (status == false)
                {
                    HandleRSSIReceived(0, 0, CONSTANTS.ENUM_WORDSTATION_NOT_UNLOCK_BY_ILUTON);
                }
            }
            IsUnlockByIluton = status;
        }
        public void SetDongleConnection(bool status)
        {
            DongleIsConnection = status;
        }
        /// <summary>
        /// Stores both configuration flags and replaces the main window only when a non-null window
        /// is given. It shows the warning only when showMessage is true and at least one flag is
        /// false.
        /// </summary>
        public void SetPasswordAndAutologinStatus(bool statusPassword, bool statusAutologin, bool showMessage, Window mainWindow)
        {
            PasswordIsOk = statusPassword;
            AutoLoginIsOk = statusAutologin;
            if(mainWindow != null)
                _MainWindow = mainWindow;
            if (showMessage)
                ShowWarningPassword();
        }
        /// <summary>
        /// Directly overrides the card flag that HandleRSSIReceived also writes. The last writer
        /// before the card step wins.
        /// </summary>
        public void SetCardOnline(bool status)
        {
            CardIsOnline = status;
        }

        /// <summary>
        /// Returns true when at least one serial port belongs to a matching USB device. It works by
        /// joining two WMI queries on PNPDeviceID: serial ports give a map from PNPDeviceID to
        /// DeviceID, and matching devices are looked up in that map.
        /// </summary>
        private bool CheckSerialPort()
        {
            var stationPorts = new List<string>();

            var comPortInfo = new Dictionary<string, string>();

            // Queries the root\CIMV2 namespace of the local machine by name.
            var scope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\CIMV2");

            using var searcher = new ManagementObjectSearcher(scope, new SelectQuery("Win32_SerialPort", string.Empty,
                new[] { "PNPDeviceID", "DeviceID" }));
            using var ports = searcher.Get();


            foreach (ManagementObject item in ports)
            {
                try
                {
                    var deviceId = item["DeviceID"] as string;
                    var deviceIdAlt = item["PNPDeviceID"] as string;

                    // Ports missing either ID are skipped. A duplicate PNPDeviceID makes Add
                    // throw, which the empty catch swallows, so the first port with that ID is
                    // kept.
                    if (!string.IsNullOrEmpty(deviceId) && !string.IsNullOrEmpty(deviceIdAlt))
                        comPortInfo.Add(deviceIdAlt, deviceId);
                }
                catch (Exception)
                {
                }
            }

            // The WMI filter limits results to devices with the given Manufacturer and Service
            // values before the HardwareID check below.
            using var usbHardwareSearcher = new ManagementObjectSearcher(scope,
                new SelectQuery("Win32_PnPEntity", "Manufacturer = 'Silicon Labs' AND Service = 'silabser'",
                    new[] { "HardwareID", "PNPDeviceID" }));
            using var devices = usbHardwareSearcher.Get();

            //Look for a specific ports
            foreach (ManagementObject item in devices)
            {
                try
                {
                    var hardwareIds = (string[])item["HardwareID"];
                    // A device matches only when its HardwareID list holds both exact strings. Any
                    // device that has both necessarily passes the length test.
                    if (hardwareIds != null && hardwareIds.Length >= 2 &&
                        hardwareIds.Contains("USB\\VID_10C4&PID_EA60") &&
                        hardwareIds.Contains("USB\\VID_10C4&PID_EA60&REV_0100"))
                    {
                        var deviceIdAlt = item["PNPDeviceID"] as string;
                        // A device whose PNPDeviceID is null makes ContainsKey throw. The empty
                        // catch swallows it and that device is skipped.
                        if (comPortInfo.ContainsKey(deviceIdAlt))
                        {
                            stationPorts.Add(comPortInfo[deviceIdAlt]);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            if(stationPorts.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Opens a help file from the Help folder under common application data. If the file does
        /// not exist, it first creates it, picks the JP resource when language is exactly "JP" and
        /// the EN resource otherwise, and writes those bytes only for ERROR_SERIAL_DRIVER. Any
        /// other type leaves an empty file. An existing file is never rewritten, and all exceptions
        /// are swallowed.
        /// </summary>
        internal static void OpenFileSuport(ScanAllElementsState type, string fileName, string language)
        {

            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon\\Help\\";
            string fullpath = path + fileName;

            try
            {
                if (!System.IO.File.Exists(path + fileName))
                {
                    Directory.CreateDirectory(path);
                    System.IO.File.Create(fullpath).Close();

                    byte[] byteData = null;
                    if (language.Equals("JP"))
                        byteData = Properties.Resources.CheckSerialDriver_JP;
                    else
                        byteData = Properties.Resources.CheckSerialDriver_EN;

                    switch (type)
                    {
                        case ScanAllElementsState.ERROR_SERIAL_DRIVER:
                            {
                                File.WriteAllBytes(fullpath, byteData);
                                break;
                            }
                    }
                }

                // Process.Start runs whether the file was just created or already existed.
                System.Diagnostics.Process.Start(fullpath);


            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates the folder and file if missing, then replaces the whole file content with
        /// context. For example, writing "Disable" makes the next GetWarningConfig call return
        /// false. Failures are swallowed silently.
        /// </summary>
        private void WriteConfigWarning(string context)
        {
            try
            {
                if (!System.IO.File.Exists(warningFile))
                {
                    Directory.CreateDirectory(warningFolder);
                    System.IO.File.Create(warningFile).Close();
                }
                System.IO.File.WriteAllText(warningFile, context);
            }
            catch
            {

            }
        }
        
        /// <summary>
        /// Returns false only when the warning file exists and its entire text equals "Disable",
        /// compared exactly with no trimming or case folding. A missing file, any other text, or a
        /// read error gives true.
        /// </summary>
        private bool GetWarningConfig()
        {
            try
            {
                if (System.IO.File.Exists(warningFile))
                {
                    string warning = System.IO.File.ReadAllText(warningFile);
                    if (warning == "Disable")
                    {
                        return false;
                    }
                }
            }
            catch
            {

            }
            return true;
        }


    }
}
