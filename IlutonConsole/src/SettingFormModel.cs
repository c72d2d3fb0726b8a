/*
 * Acts as the view model behind the tray console and its settings window. It ties a lock
 * controller to the Windows session it runs in, keeps the list of configured users, imports
 * certificate files, shows licence expiry, and exports logs. The constructor subscribes to the
 * controller's events and starts a 30-second password check, and it opens the controller only when
 * this process's session is the active one. A successful connection loads the distance, device
 * state and window user, then refreshes the user list, expiry and time-to-lock on the UI thread.
 * Packet, scan and timer handlers all write into one shared Parameters object and hand it to the
 * monitor window through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Input;

using Microsoft.Win32;
using Ionic.Zip;

using System.Threading;
using System.Threading.Tasks;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;
using Ilutonconsole;
using System.Diagnostics;
using Com.Ixrevio.Iluton.Helpers;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Most properties here are plain auto-properties, so every change the view must see is raised
    /// by hand with OnPropertyChanged and the property name as a string. Renaming a property
    /// therefore also needs the matching string updated.
    /// </summary>
    public class SettingFormModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Holds the day count from the last ShowCardExpiredInfo run. SetLanguageCommand uses it to
        /// rebuild the expiry suffix in the new language. It stays 0 until a licence has been read.
        /// </summary>
        private int ExpireDays = 0;

        /// <summary>
        /// Each export command has its own single-slot semaphore. A second click waits at most 500
        /// ms and then returns without opening another dialog, so only one system export and one
        /// work-diary export can be open at once.
        /// </summary>
        SemaphoreSlim exportSystemSemaphoreSlim = new SemaphoreSlim(1, 1);
        SemaphoreSlim exportLogSemaphoreSlim = new SemaphoreSlim(1, 1);

        #region Multi-Language
        /// <summary>
        /// Each resource entry pairs a language prefix with its text. The constructor and
        /// SetLanguageCommand call UpdateLanguage(this) before these strings are read, so they
        /// follow the saved language.
        /// </summary>
        [MultiLanguage(Resource = new string[] { "en:Setting 2.0.11", "jp:設定 2.0.11" })]
        public string SettingTitelString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Add", "jp:追加" })]
        public string AddButtonString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Serial", "jp:シリアル" })]
        public string SerialHeaderString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:End Date", "jp:終了日" })]
        public string ExpiryDateHeaderString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Start Date", "jp:開始日" })]
        public string StartDateHeaderString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Employee", "jp:従業員" })]
        public string EmployeeHeaderString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Email", "jp:Eメール" })]
        public string EmailHeaderString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Login Id", "jp:ログインID" })]
        public string LogonIdHeaderString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Detail", "jp:詳細" })]
        public string DetailButtonString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Unlock distance", "jp:ロック解除距離" })]
        public string UnlockDistanceString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Certificate is empty or wrong format", "jp:証明書が空欄またはフォーマットが間違っています" })]
        public string CerEmptyMessage { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Certificate is expired", "jp:証明書の期限切れました" })]
        public string ExpiredCertificate { get; set; }

        [MultiLanguage(Resource = new string[] { "en:This employee is mapped, please delete it and add again", "jp:この従業員はマッピングされています。削除してもう一度追加してください" })]
        public string ExistedUserCardMessage { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Import Certificate", "jp:証明書のインポート" })]
        public string ImportString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Near", "jp:近い" })]
        public string NearString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Far", "jp:遠い" })]
        public string FarString { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Time To Lock", "jp:ロックまでの時間" })]
        public string TimetolockSetting { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Fast", "jp:早い" })]
        public string FastItemContent { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Normal", "jp:普通" })]
        public string NormalItemContent { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Slow", "jp:遅い" })]
        public string SlowItemContent { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Please drop only 01 licence file at a time", "jp:ライセンスを1回に1つだけドロップしてください" }, IsNotifyChanged = false)]
        public string MessageDonotDropMoreFiles { get; set; }

        /// <summary>
        /// The [x] token is replaced with the day count by plain string replacement in
        /// ShowCardExpiredInfo and in SetLanguageCommand.
        /// </summary>
        [MultiLanguage(Resource = new string[] { "en:Your card will be expired in [x] day(s)", "jp:残り[x]日でライセンス期限が切れます" }, IsNotifyChanged = false)]
        public string CardExpireMessage { get; set; }

        /// <summary>
        /// This message uses a {0} placeholder instead of [x], so it needs string.Format with the
        /// day count rather than the Replace call used for CardExpireMessage.
        /// </summary>
        [MultiLanguage(Resource = new string[] { "en:Only {0} day(s) until the expiration date. Please contact the person in charge.", "jp:iLUTon有効期限{0}日前です。担当者に問い合わせください。" }, IsNotifyChanged = false)]
        public string Message3MonthsBeforeExpiration { get; set; }

        [MultiLanguage(Resource = new string[] { "en:iLUTon is expired. Please contact the person in charge as soon as possible.", "jp:iLUTon有効期限が切れています。至急担当者に確認してください。" }, IsNotifyChanged = false)]
        public string Message3MonthsAfterExpiration { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Setting", "jp:設定" })]
        public string SettingTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Monitor RSSI", "jp:RSSI" })]
        public string MonitorRSSITitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Language", "jp:言語" })]
        public string LanguageTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:English", "jp:English" })]
        public string EnglishTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Japanese", "jp:日本語" })]
        public string JapaneseTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Export Log", "jp:ログ出力" })]
        public string ExportLogTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:Working Time Log", "jp:PC稼働ログ" })]
        public string WorkingTimeLogTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:System", "jp:システムログ" })]
        public string SystemLogTitle { get; set; }

        [MultiLanguage(Resource = new string[] { "en:You need to make sure that the Card is on or the Dongle is green.", "jp:カードがオンになっているか、ドングルが緑色になっていることを確認する必要があります。" })]
        public string AlertStatusCard { get; set; }
        #endregion Multi-Language
        /// <summary>
        /// Raised when the controller reports that it has stopped, or when the connection drops and
        /// the controller service is missing or not running. In both cases the work diary is
        /// stopped first.
        /// </summary>
        public event Action Exit;
        /// <summary>
        /// Carries the device-working state from the controller. It is also raised with id != 0
        /// each time a work-diary tag change arrives.
        /// </summary>
        public event Action<bool> ConnectDeviceChanged;
        /// <summary>
        /// Raised with the remaining day count when it is between 1 and 90.
        /// </summary>
        public event Action<int> _3MonthBeforExpire;
        /// <summary>
        /// Raised when the expiry day count is between -89 and 0.
        /// </summary>
        public event Action _3MonthAfterExpire;

        private static IlutonLogger logger = IlutonLogger.GetLogger("SettingFormModel", "2.0.11");

        public string ConsoleToolTip { get; private set; }


        /// <summary>
        /// Every assignment writes the language to the user settings and saves it at once, so a
        /// change made through SetLanguageCommand survives a restart.
        /// </summary>
        protected override string AppSettingLanguage
        {
            get
            {
                return Properties.Settings.Default.Language;
            }
            set
            {
                Properties.Settings.Default.Language = value;
                Properties.Settings.Default.Save();
            }
        }


        /// <summary>
        /// Shown while the Add or Detail dialogs are open. Every exit path of those methods sets it
        /// back to Collapsed and raises the change.
        /// </summary>
        public Visibility DisableMainWindowVisibility { get; private set; }

        IlutonLockController lockController;
        IlutonWorkDiaryWriting workDiary;
        Parameters _Param;
        System.Timers.Timer timerCheckPassword;
        double unlockDistance;
        IlutonUser selectedIlutonUser;
        int timeToLockIndex = 1;
        bool messageShown = false;
        ExportLogDataContext exportContext = new ExportLogDataContext();

        /// <summary>
        /// The order of the steps matters. The controller is created and all its handlers are
        /// attached before Open is called, so no connection or packet event can arrive unhandled.
        /// UpdateLanguage runs before the title is built from SettingTitelString.
        /// </summary>
        public SettingFormModel()
            : base(Application.Current)
        {
            // The log file name includes the domain and user name, so consoles running in
            // different sessions write to separate files.
            IlutonLoggerFile.SetSource(String.Format("console-{0}-{1}.log", Environment.UserDomainName, Environment.UserName));
            Win32NativeWrapper.RefreshTrayArea();
            DisableMainWindowVisibility = Visibility.Collapsed;
            var sessionID = Process.GetCurrentProcess().SessionId;

            lockController = new IlutonLockController();
            lockController.DeviceWorkingChanged += LockController_DeviceWorkingChanged;
            lockController.ConnectionChanged += LockController_ConnectionChanged;
            lockController.LogWorkDiary += LockController_LogWorkDiary;
            lockController.IlutonControllerStop += LockController_IlutonControllerStop;
            lockController.CheckStatusCardAction += LockController_CheckStatusCardAction;
            lockController.PacketInfoReceived += HandlePacketInfo;
            lockController.ScanResultReceived += HandleScanResult;
            // CurrentSID is the account of the session this process runs in. It is the key for tag
            // lookups, password checks and configuration in the rest of the class.
            CurrentSID = new SecurityIdentifier(Win32NativeWrapper.GetSIDSession(sessionID));

            UpdateLanguage(this);

            Expired = false;
            Expiredtitle = "";
            // Expiredtitle starts empty, so the first title is the plain localized text.
            // ShowCardExpiredInfo appends the expiry suffix later if it applies.
            SettingTitel = SettingTitelString + Expiredtitle;
            logger.Info("Start Iluton Console: " + SettingTitelString);

            OnPropertyChanged("SettingTitel");

            IlutonUsers = new ObservableCollection<IlutonUser>();


            MainWindowVisibility = Visibility.Visible;
            ExportLogCommand = new CommandModel(ExportLog);
            // The window work is marshalled to the UI thread because the command may be invoked
            // from elsewhere. Setting Topmost to true and then false brings the window to the
            // front without leaving it pinned above other windows.
            SettingCommand = new CommandModel(p =>
            {
                Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.Show();
                    MainWindowVisibility = Visibility.Visible;
                    OnPropertyChanged("MainWindowVisibility");
                    MainWindow.Topmost = true;
                    MainWindow.Topmost = false;
                }));
            });
            // A null, empty or non-string parameter is ignored. The expiry suffix is rebuilt only
            // if one is already shown, using the stored ExpireDays. For example, 12 yields " - "
            // followed by the card message with [x] replaced by 12, in the newly selected
            // language.
            SetLanguageCommand = new CommandModel((obj) =>
            {
                var setString = obj as string;
                if (!string.IsNullOrEmpty(setString))
                {
                    AppSettingLanguage = setString;

                    UpdateLanguage(this);

                    if (Expiredtitle != "") Expiredtitle = " - " + CardExpireMessage.Replace("[x]", ExpireDays.ToString() ?? "");
                    SettingTitel = SettingTitelString + Expiredtitle;
                    MonitorWindow.Instance.UpdateLanguage();
                    OnPropertyChanged("SettingTitel");
                }
            });
            DetailCommand = new CommandModel(Detail);
            AddCommand = new CommandModel(Add);
            // _Param is the shared state bag. Connection, device, packet, scan and password
            // handlers all write into it, and it is passed as a whole to the monitor window.
            _Param = new Parameters();
            MonitorCommand = new CommandModel(ShowMonitorWindow);
            MonitorWindow.Instance.RequestGetInfo += Instance_RequestGetInfo;
            Monitor.Instance.AdjudgeLockIsTrue += HandleAdjudgeLockIsTrue;
            // Both flags start true, so the password warning stays silent until RequestGetPassword
            // has actually checked the stored password.
            _Param.PasswordIsOk = true;
            _Param.AutoLoginIsOk = true;
            TimerCheckPasswordInit();
            ExportLogSystemCommand = new CommandModel(ExportLogSystem);

            // Only the active console session opens the controller. A console in an inactive
            // session starts disconnected, and this constructor makes no later attempt to open it.
            if (Process.GetCurrentProcess().SessionId == Win32NativeWrapper.GetSessionActive())
            {
                lockController.Open();
            }
            ConsoleToolTip = "Iluton";
            // The work diary is created from the locally stored tag selection, independent of
            // whether the controller connection opened.
            CreateWorkDidaryInstance();
        }

        public Visibility CPDisableVisibly { get; private set; }

        #region Command
        public ICommand DetailCommand { get; }

        public ICommand AddCommand { get; }

        public ICommand SettingCommand { get; }

        public ICommand MonitorCommand { get; }

        public ICommand ExportLogCommand { get; }

        public ICommand SetLanguageCommand { get; }

        public ICommand ExportLogSystemCommand { get; }

        #endregion

        public ObservableCollection<IlutonUser> IlutonUsers { get; set; }

        public bool Expired { get; set; }

        /// <summary>
        /// Computed from the selection. The SelectedIlutonUser setter raises its change so that
        /// bound buttons re-evaluate it.
        /// </summary>
        public bool DetailButtonEnabled
        {
            get { return SelectedIlutonUser != null; }
        }

        public Visibility MainWindowVisibility { get; set; }

        public Visibility IconVisibility { get; set; }

        private SecurityIdentifier CurrentSID { get; }

        private string EmployeeName { get; set; }

        /// <summary>
        /// Reads false while the controller is null instead of throwing.
        /// </summary>
        public bool IsDeviceWorking
        {
            get { return lockController?.IsDeviceWorking ?? false; }
        }

        public Window MainWindow { get; set; }

        public string Expiredtitle { get; set; }

        public string SettingTitel { get; set; }

        public IlutonUser SelectedIlutonUser
        {
            get
            {
                return selectedIlutonUser;
            }
            set
            {
                selectedIlutonUser = value;
                OnPropertyChanged("DetailButtonEnabled");
            }
        }

        /// <summary>
        /// A new value is kept only when it differs from the current one and the controller accepts
        /// it. Otherwise a change is raised without updating the field, so the bound control
        /// re-reads the old value and snaps back.
        /// </summary>
        public double UnlockDistance
        {
            get
            {
                return unlockDistance;
            }
            set
            {
                // The && short-circuits, so an equal value never reaches SetUnlockDistance.
                if (unlockDistance != value && lockController.SetUnlockDistance(value))
                {
                    unlockDistance = value;
                }
                else
                {
                    OnPropertyChanged("UnlockDistance");
                }
            }
        }

        /// <summary>
        /// Index 0, 1 and 2 map to controller values 3, 5 and 10, the inverse of GetTimeToLock. The
        /// index is stored and raised even when disconnected, but it is sent to the controller only
        /// while connected. Any other index is stored without sending anything.
        /// </summary>
        public int TimeToLockIndex
        {
            get
            {
                return timeToLockIndex;
            }
            set
            {
                // The equality check makes GetTimeToLock's assignment of the current index a
                // no-op. When the index does change there, the same value is written back; for
                // example, controller value 10 gives index 2, which calls SetTimeToLock(10).
                if (timeToLockIndex == value) return;
                timeToLockIndex = value;
                OnPropertyChanged("TimeToLockIndex");
                if (lockController != null && lockController.IsConnected)
                {
                    switch (timeToLockIndex)
                    {
                        case 0:
                            lockController.SetTimeToLock(3);
                            break;
                        case 1:
                            lockController.SetTimeToLock(5);
                            break;
                        case 2:
                            lockController.SetTimeToLock(10);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the monitor window's request for data. It refreshes the device state and the
        /// password flags before the shared parameters are handed over, so the window receives
        /// current values. The final call is marshalled because the request may not come in on the
        /// UI thread.
        /// </summary>
        private void Instance_RequestGetInfo()
        {
            try
            {
                _Param.LockController = lockController;
                lockController.GetDeviceState();
                RequestGetPassword();
                _Param.MainWindow = MainWindow;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MonitorWindow.Instance.ExecuteGetInfo(_Param);
                }));

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// A dialog-config file containing exactly "yes" (any letter case) turns the warning off; a
        /// missing file reads as empty and leaves it on. The warning appears only when at least one
        /// of the two flags is false and at least one user is configured.
        /// </summary>
        private void ShowMessagePasswordOrAutologinFail()
        {
            try
            {
                string messageDialog = "";
                if (File.Exists(ConfigurationHelper.FileConfigDiaglog))
                {
                    messageDialog = File.ReadAllText(ConfigurationHelper.FileConfigDiaglog);
                }
                if (messageDialog.ToLower().Equals("yes")) return;
                if (_Param.PasswordIsOk && _Param.AutoLoginIsOk) return;
                // Dispatcher.Invoke waits until the monitor window call returns, and only then is
                // the flag cleared again.
                if (!messageShown && IlutonUsers.Count > 0)
                {
                    messageShown = true;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MonitorWindow.Instance.SetPasswordAndAutologinStatus(_Param.PasswordIsOk, _Param.AutoLoginIsOk, true, MainWindow);
                    }));
                    messageShown = false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Raised by the controller. MessageBox.Show blocks the thread that raised the event until
        /// the user closes the box.
        /// </summary>
        private void LockController_CheckStatusCardAction()
        {
            MessageBox.Show(AlertStatusCard);
        }

        /// <summary>
        /// The timer resets itself every 30 s and fires on a thread-pool thread. That is why the
        /// handlers it reaches marshal their window calls through the dispatcher. Any exception
        /// thrown during setup is swallowed, so the periodic check simply does not run.
        /// </summary>
        private void TimerCheckPasswordInit()
        {
            try
            {
                timerCheckPassword = new System.Timers.Timer();
                timerCheckPassword.Interval = 30000;
                timerCheckPassword.AutoReset = true;
                timerCheckPassword.Elapsed += new System.Timers.ElapsedEventHandler(TimerCheckPassword_Elapsed);
                timerCheckPassword.Start();
            }
            catch (Exception)
            {

            }
        }

        private void TimerCheckPassword_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The password is fetched before the warning check so that the check sees fresh flags.
            RequestGetPassword();
            ShowMessagePasswordOrAutologinFail();
        }

        /// <summary>
        /// When the controller request fails, the flags keep their previous values. An empty stored
        /// password sets both flags false. A non-empty password sets auto-login true, then checks
        /// the password against the current Windows user, and only that check decides PasswordIsOk.
        /// </summary>
        private void RequestGetPassword()
        {
            try
            {
                bool result = false;
                string password;
                result = lockController.RequestGetPassword(CurrentSID.ToString(), out password);
                if (!result) return;
                if (password == "")
                {
                    _Param.PasswordIsOk = false;
                    _Param.AutoLoginIsOk = false;
                }
                else
                {
                    _Param.AutoLoginIsOk = true;

                    if (!Win32NativeWrapper.CheckPasswordWindowsUser(Environment.UserDomainName, Environment.UserName, password))
                    {
                        _Param.PasswordIsOk = false;
                    }
                    else _Param.PasswordIsOk = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void ShowMonitor(object parameter)
        {
            // As in SettingCommand, toggling TopMost raises the monitor above other windows
            // without keeping it on top.
            Monitor.Instance.Show();
            Monitor.Instance.TopMost = true;
            Monitor.Instance.TopMost = false;


        }
        private void ShowMonitorWindow(object parameter)
        {

            try
            {
                MonitorWindow.Instance.Show();

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// When the monitor decides the card is out of range, the controller is asked to lock the
        /// workstation.
        /// </summary>
        private void HandleAdjudgeLockIsTrue()
        {
            lockController.LockWindow();
        }

        /// <summary>
        /// Both start at -1, so the first packet differs from the initial time-to-lock index of 1
        /// and always pushes the parameters to the monitor.
        /// </summary>
        int lastDistanceSet = -1;
        int lastTimeToLockIndexSet = -1;

        private void HandlePacketInfo(byte rssi, int voltage, byte workStationState)
        {
            try
            {

                // Distance and delay are copied into _Param and handed to the monitor form only when they change. The cast
                // truncates, so a distance of 2.7 is reported as 2.
                if ((int)unlockDistance != lastDistanceSet || timeToLockIndex != lastTimeToLockIndexSet)
                {
                    lastDistanceSet = (int)unlockDistance;
                    lastTimeToLockIndexSet = timeToLockIndex;
                    _Param.Distance = lastDistanceSet;
                    _Param.DelayIndex = lastTimeToLockIndexSet;
                    Monitor.Instance.HandleSetParams(lastDistanceSet, lastTimeToLockIndexSet);
                }
                // These three live readings are overwritten on every packet, whether or not
                // distance or delay changed.
                _Param.RSSI = rssi;
                _Param.Voltage = voltage;
                _Param.WorkStationState = workStationState;
                // Packets come from controller events, so the monitor update is marshalled to the
                // UI thread and waits there until it finishes.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MonitorWindow.Instance.GetAllParams(_Param);
                }));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }


        }
        /// <summary>
        /// Only the enum's default member is handled; every other scan type falls through the
        /// switch and is ignored. A scan result clears the unlocked-by-device state, sets the
        /// card-online state from result, and pushes the full parameter set to the monitor window.
        /// </summary>
        private void HandleScanResult(ScanElementsType type, bool result)
        {
            switch (type)
            {
                case default(ScanElementsType):
                    {
                        MonitorWindow.Instance.SetUnlockByIluton(false);
                        MonitorWindow.Instance.SetCardOnline(result);
                        _Param.IsUnlockByIluton = false;
                        _Param.CardIsOnline = result;
                        _Param.WorkStationState = CONSTANTS.ENUM_WORDSTATION_NOT_UNLOCK_BY_ILUTON;
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            MonitorWindow.Instance.GetAllParams(_Param);
                        }));

                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true only while connected and only when the SID the controller has selected
        /// equals the SID of this session. A failed lookup returns false.
        /// </summary>
        public bool CheckSIDUnlock()
        {
            if (lockController.IsConnected)
            {
                string sid;
                if (lockController.GetSIDSelected(out sid))
                {
                    if (sid.Equals(CurrentSID.Value)) return true;
                }
            }
            return false;

        }

        /// <summary>
        /// The diary is stopped before Exit is raised, so its recording ends before any exit
        /// handler runs.
        /// </summary>
        private void LockController_IlutonControllerStop()
        {
            EmployeeName = "";
            workDiary?.Stop();
            Exit?.Invoke();
        }


        #region WorkDiary
        /// <summary>
        /// Each early exit leaves workDiary null: a stored selection of 0 means no tag is selected,
        /// the tag list may be empty, or the selected ID may be missing from it.
        /// LockController_LogWorkDiary can still create the diary later.
        /// </summary>
        private void CreateWorkDidaryInstance()
        {
            try
            {
                var id = IlutonConfiguare.GetTagIDSelected(CurrentSID.Value);
                if (id == 0)
                {
                    logger.Warn("No tagId is selected");
                    return;
                }
                var tags = IlutonConfiguare.GetIlutonTagConfiguare(CurrentSID.Value);
                if (tags == null || !tags.Any())
                {
                    logger.Warn("No tag is installed");
                    return;
                }
                var tag = tags.FirstOrDefault(t => t.TagID == id);
                if (tag == null)
                {
                    logger.Warn($"tags do not contain {id}");
                    return;
                }
                workDiary = IlutonWorkDiaryWriting.GetInstance(tag);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// An id of 0 means the tag went away, so the diary is stopped and the tooltip is reset. A
        /// non-zero id is matched against the stored tags, the diary is created on first use, and
        /// recording starts for this session.
        /// </summary>
        private void LockController_LogWorkDiary(long id)
        {

            try
            {
                // The connection state is raised before the tag lookup, so listeners are told even
                // when the lookup below returns early.
                ConnectDeviceChanged?.Invoke(id != 0);
                var tags = IlutonConfiguare.GetIlutonTagConfiguare(CurrentSID.Value);
                // With no stored tags the method returns before the tooltip change is raised, so
                // the tooltip keeps its previous text.
                if (tags == null || !tags.Any())
                {
                    logger.Error("Tag is null");

                    return;
                }
                EmployeeName = "";
                if (id == 0)
                {
                    workDiary?.Stop();
                    ConsoleToolTip = "iLUTon";

                }
                else
                {
                    var tag = tags.FirstOrDefault(t => t.TagID == id);
                    if (tag != null)
                    {
                        if (workDiary == null)
                        {
                            workDiary = IlutonWorkDiaryWriting.GetInstance(tag);
                        }
                        workDiary.Start(CurrentSID, id);
                        logger.Info(string.Format("Workdiary start {0} - {1}", CurrentSID.Value, id));
                        ConsoleToolTip = tag.Name + " 's tag";
                        EmployeeName = tag.Name;
                    }
                    else
                    {
                        // The ID is written as 16 hex digits; for example, 255 logs as
                        // 00000000000000FF.
                        logger.Warn($"tags not contain 0x{id:X16}");

                    }

                }
                OnPropertyChanged("ConsoleToolTip");
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
        #endregion WorkDiary

        public void SendLocked(params byte[][] datas)
        {
            // The call reaches the controller only while connected; otherwise nothing happens.
            if (lockController.IsConnected) lockController.SendLocked();
        }

        /// <summary>
        /// The controller is closed only while connected. The diary is stopped in every case, and
        /// any exception is logged rather than thrown.
        /// </summary>
        public void Release()
        {
            try
            {
                if (lockController.IsConnected)
                {
                    lockController.Close();
                }
                EmployeeName = "";
                workDiary?.Stop();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// The pipe state is recorded first, outside the try block, so _Param reflects it even if
        /// the rest fails. On connect, a failed read closes the controller but does not stop the
        /// remaining reads, and UpdateIlutonUsers still runs.
        /// </summary>
        private void LockController_ConnectionChanged(bool state)
        {
            _Param.NamedPipeConnection = state;
            try
            {
                logger.Info(string.Format("LockController_ConnectionChanged {0}", state));
                if (state)
                {
                    double distance;
                    if (lockController.GetUnlockDistance(out distance))
                    {
                        unlockDistance = distance;
                        OnPropertyChanged("UnlockDistance");
                    }
                    else
                    {
                        logger.Error("Failed to GetUnlockDistance");
                        lockController.Close();
                    }
                    if (!lockController.GetDeviceState())
                    {
                        logger.Error("Failed to GetDeviceState");
                        lockController.Close();
                    }
                    if (!lockController.GetWindowUser())
                    {
                        logger.Error("Failed to GetWindowUser");
                        lockController.Close();
                    }
                    UpdateIlutonUsers();
                }
                else
                {
                    // The controller service is found by its exact service name. If it is missing,
                    // or present but not running, the console exits instead of retrying.
                    var controllerService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals("Iluton Controller Service"));

                    if (controllerService == null || controllerService.Status != ServiceControllerStatus.Running)
                    {
                        logger.Info("iLUTon Service = " + controllerService);
                        EmployeeName = "";
                        workDiary?.Stop();
                        Exit?.Invoke();
                        return;
                    }
                    if (Process.GetCurrentProcess().SessionId == Win32NativeWrapper.GetSessionActive())
                    {
                        // Each failed Open runs this handler again 500 ms later, on a pool thread, so
                        // the retries neither block this thread nor nest. Retries continue until
                        // Open succeeds, the service stops running, or this session is no longer
                        // the active one.
                        if (!lockController.Open())
                        {
                            Task.Delay(500).ContinueWith(t => LockController_ConnectionChanged(false));
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// The dongle state is stored for the monitor window after listeners have been told.
        /// </summary>
        private void LockController_DeviceWorkingChanged(bool state)
        {
            ConnectDeviceChanged?.Invoke(state);
            _Param.DongleIsConnection = state;

        }

        /// <summary>
        /// The body is queued with InvokeAsync. This method returns before the list is rebuilt, and
        /// the try/catch here only covers the queuing, not the queued work. The list is cleared
        /// first, so on any failure it shows only the users added before that failure.
        /// </summary>
        private void UpdateIlutonUsers()
        {
            try
            {
                CurrentApplication?.Dispatcher.InvokeAsync(new Action(() =>
                {
                    IlutonUsers.Clear();
                    List<string> sids;
                    if (lockController.GetListSIDConfig(out sids))
                    {
                        foreach (var sid in sids)
                        {
                            ulong id;
                            // A failed lookup for one SID closes the controller and skips that
                            // SID; the loop continues with the rest.
                            if (!lockController.GetTagIDMain(sid, out id))
                            {
                                logger.Error("Failed to GetTagIDMain " + sid);
                                lockController.Close();
                                continue;
                            }
                            IlutonTagLicense l;
                            if (!lockController.GetIlutonTag(id, out l))
                            {
                                logger.Error($"Failed to GetIlutonTag {id:X16}");
                                lockController.Close();
                                continue;
                            }
                            IlutonUsers.Add(new IlutonUser(l, sid));
                            // Only the entry for this session's own SID updates the tray tooltip.
                            if (CurrentSID.Value.Equals(sid))
                            {
                                ConsoleToolTip = l.Name + " 's tag";
                                OnPropertyChanged("ConsoleToolTip");
                            }
                        }
                        // With no configured users the window stays visible so a certificate can
                        // be added. With at least one user it is hidden to the tray.
                        if (IlutonUsers.Count == 0)
                        {
                            MainWindow.Show();
                        }
                        else
                        {
                            logger.Info("Hide MainWindow");
                            MainWindow.Hide();
                        }
                    }
                    else
                    {
                        logger.Error("Failed to GetListSIDConfig");
                        lockController.Close();
                    }
                    OnPropertyChanged("IlutonUsers");
                    // Both calls run inside the queued action, after the list has been rebuilt, so
                    // their window and property updates happen on the UI thread.
                    ShowCardExpiredInfo();
                    GetTimeToLock();
                }));

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Maps controller values 3, 5 and 10 to indexes 0, 1 and 2. Any other value leaves
        /// TimeToLockIndex unchanged, and a failed read closes the controller.
        /// </summary>
        private void GetTimeToLock()
        {
            if (lockController != null && lockController.IsConnected)
            {
                int timeToLock;

                if (lockController.GetTimeToLock(out timeToLock))
                {
                    logger.Info($"{timeToLock}");
                    switch (timeToLock)
                    {
                        case 3:
                            TimeToLockIndex = 0;
                            break;
                        case 5:
                            TimeToLockIndex = 1;
                            break;
                        case 10:
                            TimeToLockIndex = 2;

                            break;

                    }

                }
                else
                {
                    logger.Error("Failed to TimeToLock");
                    lockController.Close();
                }
            }
        }
        /// <summary>
        /// Only the first licence in the list is used. Days remaining is the whole-day difference
        /// from today's midnight to EndDate, plus one. For example, an end date ten days away gives
        /// 11, today gives 1 and yesterday gives 0. From 1 to 30 the title gets the expiry suffix
        /// and the window is shown. From 1 to 90 the before-expiry event fires, from 0 down to -89
        /// the after-expiry event fires, and at -90 or below neither fires.
        /// </summary>
        private void ShowCardExpiredInfo()
        {
            try
            {
                List<IlutonTagLicense> tag;
                if (lockController.GetIlutonTagConfiguare(CurrentSID.Value, out tag))
                {
                    if (tag != null && tag.Count > 0)
                    {
                        DateTime date = tag[0].EndDate;
                        // TimeSpan.Days drops any partial day, so a time of day on EndDate does
                        // not change the count.
                        int expireDays = (date.Subtract(DateTime.Now.Date).Days) + 1;
                        ExpireDays = expireDays;
                        logger.Info($"expire days = {expireDays}");
                        if (expireDays > 0 && expireDays <= 30)
                        {
                            Expiredtitle = " - " + CardExpireMessage.Replace("[x]", expireDays.ToString() ?? "");
                            SettingTitel = SettingTitelString + Expiredtitle;
                            OnPropertyChanged("SettingTitel");
                            logger.Info(SettingTitelString);

                            MainWindow.Show();
                            Expired = true;
                        }

                        if (expireDays > 0 && expireDays <= 90)
                        {
                            _3MonthBeforExpire?.Invoke(expireDays);
                        }
                        else if (expireDays <= 0 && expireDays > -90)
                        {
                            _3MonthAfterExpire?.Invoke();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Show expire information" + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same formula as ShowCardExpiredInfo but only returns the count, with no title
        /// or event side effects. It returns 0 when disconnected, when the list is empty, or on an
        /// exception.
        /// </summary>
        public int GetExpireDays()
        {
            try
            {
                List<IlutonTagLicense> tag;
                if (lockController.IsConnected && lockController.GetIlutonTagConfiguare(CurrentSID.Value, out tag))
                {
                    if (tag.Count > 0)
                    {
                        DateTime date = tag[0].EndDate;
                        int expireDays = (date.Subtract(DateTime.Now.Date).Days) + 1;
                        return expireDays;
                    }
                } 
                return 0;
            }
            catch (Exception ex)
            {
                logger.Error("Show expire information "+ ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// The overlay is shown before the file dialog opens. A cancelled dialog hides it again; a
        /// chosen file passes to AddIluFile, which hides it on every path.
        /// </summary>
        private void Add(object parameter)
        {
            DisableMainWindowVisibility = Visibility.Visible;
            OnPropertyChanged("DisableMainWindowVisibility");
            var ofd = new OpenFileDialog()
            {
                Title = ImportString,
                Filter = "Certificate (*.ilu)|*.ilu",
                Multiselect = false
            };
            if (ofd.ShowDialog() != true)
            {
                DisableMainWindowVisibility = Visibility.Collapsed;
                OnPropertyChanged("DisableMainWindowVisibility");
                return;
            }
            AddIluFile(ofd.FileName);
        }

        /// <summary>
        /// The file is decrypted into a licence list, and only its first entry is checked. An end
        /// date on or before today is rejected here, even though ShowCardExpiredInfo would count
        /// today as 1 day left. The overlay is hidden on every return path inside the try block.
        /// </summary>
        public void AddIluFile(string path)
        {
            try
            {
                List<IlutonTagLicense> license = Encryptor.DecryptObjectFromFile<List<IlutonTagLicense>>(path);

                if ((license?.Count ?? 0) == 0)
                {
                    MessageBox.Show(CerEmptyMessage);
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");
                    return;
                }
                if (license[0].EndDate <= DateTime.Today)
                {
                    MessageBox.Show(ExpiredCertificate);
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");

                    return;
                }
                List<string> sids;
                if (!lockController.GetListSIDConfig(out sids))
                {
                    MessageBox.Show("Failed to get configured users");
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");
                    return;
                }
                IlutonUser user = new IlutonUser(license[0], null);


                // The candidate accounts come from GetListSID, which holds only this session's
                // SID. That SID is offered only if it is not configured yet, so an already
                // configured user gets an empty list.
                var listSID = GetListSID();
                List<string> usernames = new List<string> { };


                foreach (var sid in listSID)
                {
                    if (!sids.Contains(sid))
                        usernames.Add(sid);
                }

                CardDetail detailWindow = new CardDetail(user, true, license, usernames, CurrentSID) { Owner = MainWindow };
                if (detailWindow.ShowDialog() != true)
                {
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");
                    return;
                }
                // The && means the licence is stored only after the window user was set. If
                // SetWindowUser fails, SetIlutonTagConfiguare is not called.
                if (lockController.SetWindowUser(detailWindow.WindowsUser.SID, detailWindow.Password) && lockController.SetIlutonTagConfiguare(detailWindow.WindowsUser.SID, license))
                {
                    // Thread.Sleep blocks the calling thread for one second before the list
                    // refresh is queued.
                    Thread.Sleep(1000);

                    UpdateIlutonUsers();
                }
                else
                {
                    MessageBox.Show("Failed to add new configure");
                }
                DisableMainWindowVisibility = Visibility.Collapsed;
                OnPropertyChanged("DisableMainWindowVisibility");
                bool? stateLockWorkStation;
                lockController.GetStateLockWorkStation(out stateLockWorkStation);

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns at once when nothing is selected. Otherwise it reads the stored licence and
        /// auto-login state for the selected SID, and either read failing aborts with a message.
        /// The dialog then either deletes the user or updates the password. Only the delete path
        /// refreshes the list.
        /// </summary>
        public void Detail(object parameter)
        {
            try
            {
                if (!DetailButtonEnabled)
                {
                    return;
                }
                DisableMainWindowVisibility = Visibility.Visible;
                OnPropertyChanged("DisableMainWindowVisibility");

                List<IlutonTagLicense> license;
                if (!lockController.GetIlutonTagConfiguare(SelectedIlutonUser.SID, out license))
                {
                    MessageBox.Show("Failed to Get Iluton tag configure");
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");
                    return;
                }
                bool autoLogin;
                if (!lockController.GetAutoLoginState(SelectedIlutonUser.SID, out autoLogin))
                {
                    MessageBox.Show("Failed to Get Iluton Login State");
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");
                    return;
                }
                
                CardDetail detailWindow = new CardDetail(SelectedIlutonUser, autoLogin, license) { Owner = MainWindow };
                if (detailWindow.ShowDialog() != true)
                {
                    DisableMainWindowVisibility = Visibility.Collapsed;
                    OnPropertyChanged("DisableMainWindowVisibility");
                    return;
                }
                if (detailWindow.IsDelete)
                {
                    if (lockController.DeleteWindowUser(detailWindow.WindowsUser.SID))
                    {
                        UpdateIlutonUsers();
                    }
                    else
                    {
                        MessageBox.Show("Failed to delete window user");
                    }
                }
                else
                {
                    if (!lockController.SetWindowUser(detailWindow.WindowsUser.SID, detailWindow.Password))
                    {
                        MessageBox.Show("Failed to update password");
                    }
                }
                DisableMainWindowVisibility = Visibility.Collapsed;
                OnPropertyChanged("DisableMainWindowVisibility");
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
        /// <summary>
        /// The rejected-wait return sits outside the try block, so it never reaches the finally and
        /// never releases a slot it does not hold. The description is written as ReadMe.txt into
        /// the common application-data folder, and that whole folder is then zipped to the chosen
        /// path.
        /// </summary>
        private void ExportLogSystem(object parameter)
        {
            if (!exportSystemSemaphoreSlim.Wait(500)) return;
            try
            {
                ExportLogSystem exportWindow = new ExportLogSystem();
                if (exportWindow.ShowDialog() != true) return;
                string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon";
                if (File.Exists(directoryPath + "\\ReadMe.txt"))
                {
                    // The old file is deleted first because FileMode.OpenOrCreate does not
                    // truncate. Without the delete, a shorter description would leave the tail of
                    // the previous text in the file.
                    File.Delete(directoryPath + "\\ReadMe.txt");

                }
                using (var txtFile = new StreamWriter(File.Open(directoryPath + "\\ReadMe.txt", FileMode.OpenOrCreate, FileAccess.Write)))
                {
                    txtFile.WriteLine(exportWindow.Description);
                }
                // The ReadMe is already rewritten at this point, so a failed destination check
                // still leaves the new description on disk.
                if (!CheckDirectory(exportWindow.FileName))
                {
                    MessageBox.Show("Directory is not exist and can not create");
                    return;
                }
                using (ZipFile zip = new ZipFile())
                {
                    zip.AddDirectory(directoryPath);
                    zip.Save(exportWindow.FileName);
                    // Only "jp" and "en" produce a confirmation; any other language setting
                    // completes silently.
                    if (Properties.Settings.Default.Language == "jp")
                        MessageBox.Show(exportWindow.FileName + " にシステ厶ログを出力する");
                    if (Properties.Settings.Default.Language == "en")
                        MessageBox.Show("Export system log to " + exportWindow.FileName);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            finally
            {
                if (exportSystemSemaphoreSlim.CurrentCount == 0) exportSystemSemaphoreSlim.Release();
            }
        }
        /// <summary>
        /// Walks up the path to the first directory that exists, then creates each missing level as
        /// the recursion unwinds. For example, with C:\a\b\x.zip and only C:\ present: C:\a\b is
        /// missing, so it checks C:\a, which is missing, so it checks C:\, which exists. It then
        /// creates C:\a, then C:\a\b. Any creation failure is logged and returns false.
        /// </summary>
        private bool CheckDirectory(string path)
        {
            string createDirectory = Path.GetDirectoryName(path);
            if (Directory.Exists(createDirectory)) return true;
            else if (!CheckDirectory(createDirectory)) return false;
            else
            {
                try
                {
                    Directory.CreateDirectory(createDirectory);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// The e-mail of the tag selected for this session is passed to the export window. Its
        /// ExportLog event is handled by ExportWindow_ExportLog. ShowDialog blocks, so the
        /// semaphore slot stays held while the window is open.
        /// </summary>
        private void ExportLog(object parameter)
        {
            if (!exportLogSemaphoreSlim.Wait(500)) return;
            try
            {
                ulong id;
                if (!lockController.GetTagIDSelected(CurrentSID.Value, out id))
                {
                    MessageBox.Show("Error get tag information");
                    return;
                }
                IlutonTagLicense tag;
                if (!lockController.GetIlutonTag(id, out tag))
                {
                    MessageBox.Show("Error get employee information");
                    return;
                }
                ExportLogWindow window = new ExportLogWindow(tag.Email);
                window.ExportLog += ExportWindow_ExportLog;
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            finally
            {
                if (exportLogSemaphoreSlim.CurrentCount == 0) exportLogSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns the text the export window should show: a completion message, or a fixed error
        /// text if any exception occurs. The current session's user must be in IlutonUsers, or the
        /// method returns early. The diary ID is read from workDiary.
        /// </summary>
        private string ExportWindow_ExportLog(DateTime startdate, DateTime enddate, Window window, string folderpath, string email)
        {
            string result;

            try
            {
                var user = IlutonUsers.FirstOrDefault(u => u.SID.Equals(CurrentSID.Value));
                if (user == null)
                {
                    result = "Error get User Window information";
                    return result;
                }

                logger.Info($"workDiary = ${workDiary}");

                long id = workDiary.ID;


                exportContext.ChangeLanguage();


                List<string> emptyMessage = new List<string> { };
                List<string> exportinformation = new List<string> { };


                // The range includes both ends and counts whole days. For example, start on the
                // 1st and end on the 3rd gives a span of 2, and the loop runs for the 1st, 2nd and
                // 3rd.
                int dayspan = enddate.Subtract(startdate).Days;
                for (int i = 0; i < dayspan + 1; i++)
                {

                    var da = startdate.AddDays(i);

                    var workdiareis = workDiary.GetWorkDiaries(da, CurrentSID);

                    if (workdiareis == null || workdiareis.Count == 0)
                    {
                        emptyMessage.Add(string.Format("{0:yyyy-MM-dd}", da));
                        continue;
                    }
                    else
                    {
                        exportinformation.Add(string.Format("{0:yyyy-MM-dd}", da));
                    }

                    List<WorkDiarySerializable> wds = new List<WorkDiarySerializable>();
                    var userAccount = Environment.UserName + "@" + Environment.MachineName;
                    // Each entry is stamped with the day, the user@machine account and the details
                    // of its own tag. Entries whose tag lookup fails are left out of the file.
                    foreach (var workdiare in workdiareis)
                    {
                        workdiare.Date = da;
                        workdiare.UserAccount = userAccount;
                        IlutonTagLicense ilutonTagLicense;
                        if (lockController.GetIlutonTag((ulong)workdiare.ID, out ilutonTagLicense))
                        {
                            workdiare.Email = ilutonTagLicense.Email;
                            workdiare.Name = ilutonTagLicense.Name;
                            workdiare.Note = ilutonTagLicense.Note;
                            wds.Add(workdiare);
                        }
                    }
                    // One file is written per day that had entries, named by e-mail plus yyyyMMdd.
                    // A day whose entries were all left out still gets a file with an empty list.
                    var outputFile = $"{folderpath}\\{email}{da:yyyyMMdd}.ilg";
                    Encryptor.ObjectToByteArrayJson(wds, outputFile);
                }
                if (emptyMessage.Any())
                {
                    bool checkmsg = false;
                    // The empty-days notice is queued on the main window's dispatcher. This method
                    // then polls every 10 ms until that box returns OK, so the completion text is
                    // returned only after the notice is dismissed.
                    MainWindow.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {

                            var foo = string.Join(", ", emptyMessage);
                            checkmsg = (MessageBox.Show(window, exportContext.ExportLWorkDiaryEmpty.Replace("[{date}]", foo)) == MessageBoxResult.OK);
                        }));
                    do
                    {
                        Thread.Sleep(10);
                    } while (!checkmsg);
                }
                var itemsToExport = string.Join(", ", exportinformation);


                var completeMessage = exportContext.ExportLWorkDiaryDateComplete.Replace("[{date}]", itemsToExport);

                // If no day had entries, a generic completion title replaces the per-date message.
                if (!exportinformation.Any())
                {
                    completeMessage = exportContext.ExportWDCompleteTitle;
                }

                result = completeMessage;

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                if (ex.InnerException != null) logger.Error(ex.InnerException.Message.ToString());
                result = "Export work diary log get error";
            }
            return result;
        }

        /// <summary>
        /// Always returns a one-element list holding this session's SID, which AddIluFile then
        /// filters against the configured SIDs.
        /// </summary>
        private List<string> GetListSID()
        {
            logger.Info("CurrentSID.Value = " + CurrentSID.Value);
            List<string> ret = new List<string> { CurrentSID.Value };
            return ret;
        }

        /// <summary>
        /// CodeBase is a URI, so its path is unescaped before the directory is taken; a space
        /// stored as %20 comes back as a space.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
    }
}
