/*
 * Backs a hidden, single-instance window that plots a card's signal strength, shows its battery
 * level, decides when the workstation should be warned and locked, and runs a step-by-step self
 * check. The host feeds packets through HandleRSSIReceived, which marshals them to the UI thread.
 * There AddRSSI writes two 30-slot ring buffers, updates a 100-sample moving average that sets the
 * lock threshold, and asks AdjudgeLock for a weighted verdict that can open WarningLock. The
 * WarningLock timeout and an accepted lock prompt in the scan both surface through the
 * AdjudgeLockIsTrue event. The Set* methods store status flags that a one-second timer walks
 * through as a state machine once Scan is clicked, and a small file in common application data
 * remembers whether the password warning is turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Com.Ixrevio.Iluton.IlutonConsole.Properties;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;
using System.IO;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    public partial class Monitor : Form
    {
        #region Const Variables
        /// <summary>
        /// Size of both RSSI ring buffers and of the plotted window; PrepareChart also fixes the
        /// chart's X axis to 0..30.
        /// </summary>
        private const int RSSI_COUNT = 30;
        /// <summary>
        /// Packets carry RSSI as a positive magnitude, so any byte of 95 or more (-95 dBm or
        /// weaker) counts as no card; 95 is also the placeholder plotted for missing samples.
        /// </summary>
        private const int RSSI_INVALID_VALUE = -95;
        /// <summary>
        /// Only used to seed the moving average in ResetBaseRSSI.
        /// </summary>
        private const int RSSI_MAX_VALID_VALUE = -75;
        /// <summary>
        /// Number of recent samples weighed by AdjudgeLock, and the number of packets needed before
        /// it gives a verdict based on signal.
        /// </summary>
        private const int ADJUDGE_LOCK_COUNT = 6;
        /// <summary>
        /// Consecutive invalid packets after which AdjudgeLock reports lock regardless of the
        /// stored samples.
        /// </summary>
        private const int LOCK_MAX_TIMEOUT_COUNT = 4;
        /// <summary>
        /// Countdown lengths handed to WarningLock.COUNTDOWN_MAX by SetParamAdjudge for delay
        /// indexes 0, 1 and 2.
        /// </summary>
        private const int TIME_COUNTDOWN_FAST = 2;
        private const int TIME_COUNTDOWN_MEDIUM = 3;
        private const int TIME_COUNTDOWN_SLOW = 5;
        #endregion Const Variables

        #region Callbacks
        /// <summary>
        /// Raised when the WarningLock countdown runs out, and when the user agrees to lock after a
        /// failed unlock check in the scan.
        /// </summary>
        public event Action AdjudgeLockIsTrue;
        /// <summary>
        /// Asks the host for an action; every call in this class passes 0 as the integer.
        /// </summary>
        public event Action<MonitorRequestType, int> MonitorRequestCallback;
        #endregion Callbacks

        /// <summary>
        /// Backing field for Instance, created on first access.
        /// </summary>
        private static Monitor instance;
        /// <summary>
        /// The file holds the text "Disable" or "Enable" for the automatic password warning;
        /// GetWarningConfig reads it and WriteConfigWarning writes it.
        /// </summary>
        private static readonly string warningFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ILUTon\";
        private static readonly string warningFile = warningFolder + "config_warning.config";

        /// <summary>
        /// Lock threshold in signed dBm. It starts at -65, is recomputed by AutoAdjudgeBase on
        /// every valid sample, and is drawn as the red LOCK line at its magnitude.
        /// </summary>
        private int LOCK_RSSI_BASE = -65;
        /// <summary>
        /// Offset added to the moving average to form LOCK_RSSI_BASE; SetParamAdjudge maps a
        /// distance of 0..10 to -10..-30.
        /// </summary>
        private int DELTA_BASE_RSSI = -20;
        /// <summary>
        /// Number of consecutive lock verdicts, while the workstation is unlocked, needed before
        /// WarningLock is shown.
        /// </summary>
        private int ADJUDGE_DELAY_COUNT = 4;

        /// <summary>
        /// Ring buffers of positive magnitudes indexed by RSSIIndex. The adjudge buffer feeds
        /// AdjudgeLock and gets a value just weaker than the threshold for invalid packets; the
        /// show buffer feeds the chart and label and gets 95 for them.
        /// </summary>
        private byte[] rssiBufferAdjudge = new byte[RSSI_COUNT];
        private byte[] rssiBufferShow = new byte[RSSI_COUNT];
        /// <summary>
        /// Saturates at ADJUDGE_LOCK_COUNT, so it only tells whether enough samples exist for the
        /// weighted check.
        /// </summary>
        private int rssiPacketReceived = 0;
        /// <summary>
        /// Counts consecutive invalid packets; any valid packet sets it back to 0.
        /// </summary>
        private int invalidRSSIReceived = 0;
        /// <summary>
        /// Slot the next packet is written to; once AddRSSI advances it, it also points at the
        /// oldest sample.
        /// </summary>
        private int RSSIIndex = 0;

        /// <summary>
        /// Moving-average window in samples. BaseRSSIAuto holds signed dBm values and auto_index is
        /// the next slot to overwrite.
        /// </summary>
        private const int AutoBaseCount = 100;
        private int[] BaseRSSIAuto = new int[AutoBaseCount];
        private int auto_index = 0;

        #region Voltage Processing
        /// <summary>
        /// Breakpoints of the piecewise voltage-to-percent curve in CalculatorPercentage;
        /// HandleBattery clamps readings to 0..MAX_VOLTAGE first.
        /// </summary>
        private const int MAX_VOLTAGE = 3100; //mV;
        private const int MID_VOLTAGE = 2980; //mV;
        private const int LOW_VOLTAGE = 2920; //mV;
        private const int MIN_VOLTAGE = 2700; //mV;
        /// <summary>
        /// Floor percentage returned for any voltage at or below MIN_VOLTAGE.
        /// </summary>
        private const int MIN_PERCENTAGE = 10; //10%
        #endregion Voltage Processing

        /// <summary>
        /// Last clamped card voltage, shown in the battery tooltips.
        /// </summary>
        private int milliVoltageCard = 3000;

        #region Timer Check All Elements
        /// <summary>
        /// One-second timer that steps the scan state machine in handleCheckAllState; it is created
        /// stopped.
        /// </summary>
        private System.Windows.Forms.Timer timerCheckAllElements;
        /// <summary>
        /// Ticks since the last successful scan step; reaching CONSTANTS.TIMEOUT_SCAN_ELEMENTS_S
        /// ends the scan.
        /// </summary>
        private int checkTimeoutCount = 0;
        #endregion Timer Check All Elements

        #region Tooltip RSSI
        /// <summary>
        /// Last mouse position over the chart, so a repeated MouseMove at the same spot does not
        /// rebuild the tooltip.
        /// </summary>
        private Point? prevPosition = null;
        /// <summary>
        /// Consecutive packets for which the workstation was unlocked and AdjudgeLock said lock;
        /// any other packet sets it back to 0.
        /// </summary>
        private int timesPollingLock = 0;
        #endregion

        /// <summary>
        /// Last mouse positions over the battery label and the progress bar, used the same way as
        /// prevPosition.
        /// </summary>
        private Point? prevLabelPosition = null;
        private Point? prevPanelPosition = null;
        /// <summary>
        /// Delegate types used to marshal AddRSSI and SetParamAdjudge onto the UI thread with
        /// Invoke.
        /// </summary>
        private delegate void HandleInfo(byte rssi, int voltage, byte workStationState);
        private delegate void SetParamsFunc(int distance, int delayIndex);

        #region Flags Checking
        /// <summary>
        /// Status flags set by the host through the Set* methods and by AddRSSI; the scan reads one
        /// of them at each step.
        /// </summary>
        private bool NamedPipeConnection = false;
        private bool IsUnlockByIluton = false;
        private bool DongleIsConnection = false;
        private bool CardIsOnline = false;
        private bool PasswordIsOk = false;
        private bool EnableCheckPassword = true;
        private bool EnableAutoWarningPassword = true;
        /// <summary>
        /// IDLE_SCAN_SATE means no scan is running; buttonRunScan only starts a scan from this
        /// state.
        /// </summary>
        private ScanAllElementsState scanState = ScanAllElementsState.IDLE_SCAN_SATE;
        #endregion Flags Checking

        /// <summary>
        /// Constructor
        /// </summary>
        public Monitor()
        {
            InitializeComponent();
            this.ShowInTaskbar = false;

            // The chart, the buffers and the timer must all exist before Show below. Showing
            // raises VisibleChanged, which runs ButtonMenuMonitorActive and then ScanResetAll, and
            // ScanResetAll stops timerCheckAllElements.
            PrepareChart();
            ResetMonitor();

            timerCheckAllElementsInit();

            // The subscription lasts as long as the singleton; when the WarningLock countdown
            // times out, HandleTimerLockElapsed resets the buffers and raises AdjudgeLockIsTrue.
            WarningLock.Instance.WarningLockTimeout += HandleTimerLockElapsed;

            //This method is fix a bug that Window Form is make error when VisibleChanged set value is false;
            this.Show();
            // Show also creates the window handle, and InvokeRequired, which HandleRSSIReceived
            // and HandleSetParams test, returns false for a control without one.
            this.Hide();
        }

        /// <summary>
        /// Singleton
        /// </summary>
        public static Monitor Instance
        {
            get
            {
                // Creates the form lazily on first access; the empty setter means callers can
                // never replace it.
                if (instance == null)
                {
                    instance = new Monitor();
                }
                return instance;
            }
            private set { }
        }

        /// <summary>
        /// Styles the chart once. Y runs 0..100 because magnitudes rather than negative dBm are
        /// plotted, which leaves room for the 95 placeholder. X spans the 30 buffer slots, with its
        /// labels hidden.
        /// </summary>
        private void PrepareChart()
        {
            // Setting
            chartRSSI.ChartAreas[0].AxisY.Maximum = 100;
            chartRSSI.ChartAreas[0].AxisY.Minimum = 0;
            chartRSSI.ChartAreas[0].AxisX.Maximum = 30;
            chartRSSI.ChartAreas[0].AxisX.Minimum = 0;

            chartRSSI.ChartAreas[0].AxisX.MajorGrid.LineWidth = 0; // vertical grid lines space 
            chartRSSI.ChartAreas[0].AxisY.MajorGrid.LineWidth = 1; // vertical grid lines space 
            chartRSSI.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.LightGray; // grid lines color 

            chartRSSI.ChartAreas[0].AxisX.LineColor = Color.DarkGray;
            chartRSSI.ChartAreas[0].AxisY.LineColor = Color.DarkGray;
            chartRSSI.ChartAreas[0].AxisX.MajorTickMark.LineColor = Color.DarkGray;
            chartRSSI.ChartAreas[0].AxisY.MajorTickMark.LineColor = Color.DarkGray;

            chartRSSI.ChartAreas[0].AxisY.LabelStyle.ForeColor = Color.DarkGray;
            // The LOCK series draws the threshold line in red, against the default colour of the
            // RSSI series.
            chartRSSI.Series["LOCK"].Color = Color.Red;
            chartRSSI.ChartAreas[0].AxisX.LabelStyle.Enabled = false;
        }

        /// <summary>
        /// Clears both series and refills each with 30 points, so the chart always has one point
        /// per buffer slot: RSSI at the 95 placeholder and LOCK at the current threshold magnitude,
        /// e.g. 65 for -65.
        /// </summary>
        private void ResetMonitor()
        {
            //RSSI
            rssiPacketReceived = 0;
            invalidRSSIReceived = 0;
            RSSIIndex = 0;

            chartRSSI.Series["RSSI"].Points.Clear();
            chartRSSI.Series["LOCK"].Points.Clear();

            for (int i = 0; i < RSSI_COUNT; i++)
            {
                this.rssiBufferShow[i] = 95; //Not pair iLuton card
                this.chartRSSI.Series["RSSI"].Points.AddXY(i, rssiBufferShow[i]);
                this.chartRSSI.Series["LOCK"].Points.AddXY(i, -LOCK_RSSI_BASE);
            }

            //Base Adjudge
            ResetBaseRSSI();
        }

        /// <summary>
        /// Maps millivolts to percent with four linear pieces that meet at 36% (2920 mV) and 96%
        /// (2980 mV). With integer division truncating, 3040 mV gives (60*4)/120+96 = 98, 2950
        /// gives 30+36 = 66, and 2810 gives (110*26)/220+10 = 23.
        /// </summary>
        private byte CalculatorPercentage(int voltage)
        {
            int percentage;
            if (voltage > MAX_VOLTAGE)
            {
                percentage = 100;
            }
            else if (voltage > MID_VOLTAGE)
            {
                percentage = ((voltage - MID_VOLTAGE) * 4) / 120 + 96;
            }
            else if (voltage > LOW_VOLTAGE)
            {
                percentage = ((voltage - LOW_VOLTAGE) * 60) / 60 + 36;
            }
            else if (voltage > MIN_VOLTAGE)
            {
                percentage = ((voltage - MIN_VOLTAGE) * 26) / 220 + MIN_PERCENTAGE;
            }
            else
            {
                percentage = MIN_PERCENTAGE;
            }
            // Every branch yields a value in 10..100, so the cast to byte is exact.
            return (byte)percentage;
        }

        /// <summary>
        /// Clamping before storing keeps the tooltip at or below 3100 mV and the percentage at or
        /// below 100.
        /// </summary>
        private void HandleBattery(int voltage)
        {
            if (voltage < 0) voltage = 0;
            if(voltage > MAX_VOLTAGE) voltage = MAX_VOLTAGE;
            this.milliVoltageCard = voltage;
            byte percentage = CalculatorPercentage(voltage);
            ShowBattery(percentage);
        }

        /// <summary>
        /// Values above 99 are shown without the space, and below 20% the bar turns red. percent
        /// must stay within the progress bar's range, which the designer leaves at the default
        /// 0..100.
        /// </summary>
        private void ShowBattery(byte percent)
        {
            if (percent > 99)
            {
                labelBattery.Text = "100%";
            }
            else
            {
                labelBattery.Text = percent.ToString() + " %";
            }

            if (percent >= 20)
            {
                progressBarBattery.ForeColor = Color.FromArgb(0x00, 120, 0xD7); //Lightblue
            }
            else
            {
                progressBarBattery.ForeColor = Color.Red;
            }

            progressBarBattery.Value = percent;
        }

        /// <summary>
        /// Shows a one-second tooltip beside the hovered data point. Points hold magnitudes, so the
        /// text adds the minus sign, e.g. a point of 62 reads "RSSI = - 62".
        /// </summary>
        private void chartRSSI_MouseMove(object sender, MouseEventArgs e)
        {
            // Check if the mouse pointer moved. Depending on the
            // mouse cursor size and hot spot, you might want to set
            // some margin (few pixels), instead of just checking the position.
            Point hoverPosition = e.Location;

            if (prevPosition.HasValue && hoverPosition == prevPosition.Value)
            {
                return;
            }

            // Update the prevPosition and clear the previous tooltip.
            this.toolTipRSSI.RemoveAll();
            prevPosition = hoverPosition;

            // Hit test the coordinates to find the chart element.
            HitTestResult[] results = chartRSSI.HitTest(hoverPosition.X, hoverPosition.Y, false,
                                                        ChartElementType.DataPoint);

            // Only hits that resolve to a DataPoint produce a tooltip; other chart elements are
            // ignored.
            foreach (var result in results)
            {
                if (result.ChartElementType == ChartElementType.DataPoint)
                {
                    var dataPoint = result.Object as DataPoint;
                    if (dataPoint != null)
                    {
                        //Make tooltip for mouse pointer
                        toolTipRSSI.Show("RSSI = - " + dataPoint.YValues[0].ToString(), chartRSSI, hoverPosition.X + 10, hoverPosition.Y - 25, 1000);
                    }
                }
            }
        }

        /// <summary>
        /// Seeds all 100 average slots with RSSI_MAX_VALID_VALUE - DELTA_BASE_RSSI, e.g. -75 -
        /// (-20) = -55. An all-seed average therefore gives a threshold of DELTA + (-75 - DELTA) =
        /// -75 whatever the offset. Until the next valid sample, LOCK_RSSI_BASE itself is set back
        /// to -65.
        /// </summary>
        private void ResetBaseRSSI()
        {
            LOCK_RSSI_BASE = -65;

            auto_index = 0;
            for (int i = 0; i < AutoBaseCount; i++)
            {
                BaseRSSIAuto[i] = RSSI_MAX_VALID_VALUE - DELTA_BASE_RSSI;
            }
        }

        /// <summary>
        /// Stores the sample as signed dBm in the 100-slot ring, averages every slot with integer
        /// division (which truncates toward zero) and adds DELTA_BASE_RSSI. From a fresh seed of
        /// -55 with the default offset, one sample of 50 gives sum = 99*(-55) - 50 = -5495, an
        /// average of -54 and a threshold of -74. The LOCK series (index 1) is then redrawn flat at
        /// the new magnitude.
        /// </summary>
        private void AutoAdjudgeBase(byte rssi)
        {
            int sum;
            BaseRSSIAuto[auto_index] = -rssi;
            auto_index = (auto_index + 1) % AutoBaseCount;

            //AVERAGE CALCULATOR
            sum = 0;
            for (int i = 0; i < AutoBaseCount; i++)
            {
                sum += BaseRSSIAuto[i];
            }
            LOCK_RSSI_BASE = DELTA_BASE_RSSI + (sum / AutoBaseCount);

            chartRSSI.Series[1].Points.Clear();
            for (int i = 0; i < RSSI_COUNT; i++) chartRSSI.Series[1].Points.AddXY(i, -LOCK_RSSI_BASE);
        }

        /// <summary>
        /// Runs when the WarningLock countdown ends. The counters restart, so AdjudgeLock neither
        /// reuses the old invalid streak nor decides before six fresh packets. The average is
        /// reseeded and subscribers are told to lock.
        /// </summary>
        private void HandleTimerLockElapsed()
        {
            rssiPacketReceived = 0;
            invalidRSSIReceived = 0;
            RSSIIndex = 0;

            ResetBaseRSSI();

            if (AdjudgeLockIsTrue != null)
            {
                AdjudgeLockIsTrue();
            }
        }

        /// <summary>
        /// When called off the UI thread, it runs SetParamAdjudge there with a blocking Invoke; any
        /// exception from that call is swallowed.
        /// </summary>
        public void HandleSetParams(int distance, int delayIndex)
        {
            try
            {
                if (chartRSSI.InvokeRequired)
                {
                    var p = new SetParamsFunc(SetParamAdjudge);
                    this.Invoke(p, new object[] { distance, delayIndex });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A distance of 0..10 sets the offset to -(30 - (10 - distance)*2): 10 gives -30, 5 gives
        /// -20 and 0 gives -10. A larger distance puts the threshold further below the average, so
        /// the card must be weaker before a lock. The new offset reaches the threshold with the
        /// next valid sample. A distance outside 0..10 keeps the current offset.
        /// </summary>
        public void SetParamAdjudge(int distance, int delayIndex)
        {
            if (distance >= 0 && distance <=10)
            {
                DELTA_BASE_RSSI = -(RSSI_COUNT - (10 - distance) * 2);
            }
            // Each delay index sets both the number of consecutive lock verdicts AddRSSI waits for
            // (3, 4 or 6) and the WarningLock countdown (2, 3 or 5); any other index changes
            // neither.
            switch (delayIndex)
            {
                case 0:
                    ADJUDGE_DELAY_COUNT = 3;
                    WarningLock.Instance.COUNTDOWN_MAX = TIME_COUNTDOWN_FAST;
                    break;
                case 1:
                    ADJUDGE_DELAY_COUNT = 4;
                    WarningLock.Instance.COUNTDOWN_MAX = TIME_COUNTDOWN_MEDIUM;
                    break;
                case 2:
                    ADJUDGE_DELAY_COUNT = 6;
                    WarningLock.Instance.COUNTDOWN_MAX = TIME_COUNTDOWN_SLOW;
                    break;
            }
        }

        /// <summary>
        /// Selects the monitor tab. The active button turns white and is disabled so it can't be
        /// pressed again, and switching tabs also cancels any running scan through ScanResetAll.
        /// </summary>
        private void ButtonMenuMonitorActive()
        {
            this.buttonMenuMonitor.BackColor = System.Drawing.Color.White;
            this.buttonMenuScan.BackColor = System.Drawing.Color.FromArgb(0xD9, 0xEC, 0xFF);
            this.buttonMenuMonitor.Enabled = false;
            this.buttonMenuScan.Enabled = true;
            this.panelMoniror.Visible = true;
            this.panelMoniror.BringToFront();
            this.panelScan.Visible = false;
            ScanResetAll();
        }

        private void buttonMenuMonitor_Click(object sender, EventArgs e)
        {
            ButtonMenuMonitorActive();
        }

        /// <summary>
        /// Mirror of ButtonMenuMonitorActive for the scan page; the scan itself only starts from
        /// buttonRunScan.
        /// </summary>
        private void buttonMenuScan_Click(object sender, EventArgs e)
        {
            this.buttonMenuScan.BackColor = System.Drawing.Color.White;
            this.buttonMenuMonitor.BackColor = System.Drawing.Color.FromArgb(0xD9, 0xEC, 0xFF);
            this.buttonMenuMonitor.Enabled = true;
            this.buttonMenuScan.Enabled = false;
            this.panelMoniror.Visible = false;
            this.panelScan.Visible = true;
            this.panelScan.BringToFront();
            ScanResetAll();
        }

        /// <summary>
        /// Deselects both menu buttons and hides both panels, leaving only the form background
        /// beside the menu.
        /// </summary>
        private void buttonMenuSetting_Click(object sender, EventArgs e)
        {
            this.buttonMenuMonitor.BackColor = System.Drawing.Color.FromArgb(0xD9, 0xEC, 0xFF);
            this.buttonMenuScan.BackColor = System.Drawing.Color.FromArgb(0xD9, 0xEC, 0xFF);
            this.buttonMenuMonitor.Enabled = true;
            this.buttonMenuScan.Enabled = true;
            this.panelMoniror.Visible = false;
            this.panelScan.Visible = false;
            ScanResetAll();
            this.panelScan.BringToFront();
        }

        /// <summary>
        /// Each time the hidden form is shown, it opens on the monitor tab and asks the host for
        /// the password status.
        /// </summary>
        private void Monitor_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                ButtonMenuMonitorActive();
                if (MonitorRequestCallback != null)
                {
                    MonitorRequestCallback(MonitorRequestType.MONITOR_REQUEST_GET_PASSWORD, 0);
                }
            }
        }
        

        /// <summary>
        /// A user close becomes a hide, so the singleton and its handle stay alive; closes for any
        /// other reason proceed. Any scan is stopped in both cases.
        /// </summary>
        private void Monitor_FormClosing(object sender, FormClosingEventArgs e)
        {
            ScanResetAll();
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        /// <summary>
        /// Tooltips only appear once a packet or SetUnlockByIluton(true) has set IsUnlockByIluton.
        /// The mouse point is relative to the label, so adding the label's location gives
        /// panelMoniror coordinates, which are then shifted 60 px left and 30 px up.
        /// </summary>
        private void labelBattery_MouseMove(object sender, MouseEventArgs e)
        {
            Point hoverPosition = e.Location;
            if (prevLabelPosition.HasValue && (hoverPosition == prevLabelPosition.Value) || !IsUnlockByIluton)
            {
                return;
            }
            prevLabelPosition = hoverPosition;

            hoverPosition.X = hoverPosition.X + labelBattery.Location.X - 60;
            hoverPosition.Y = hoverPosition.Y + labelBattery.Location.Y - 30;

            toolTipBattery.Show(this.milliVoltageCard.ToString() + " mV", panelMoniror, hoverPosition.X, hoverPosition.Y, 1000);
        }

        /// <summary>
        /// Same as labelBattery_MouseMove, but the bar sits at the origin of panelBattery, so
        /// panelBattery's location is the offset added.
        /// </summary>
        private void progressBarBattery_MouseMove(object sender, MouseEventArgs e)
        {
            Point hoverPosition = e.Location;
            if (prevPanelPosition.HasValue && (hoverPosition == prevPanelPosition.Value) || !IsUnlockByIluton)
            {
                return;
            }
            prevPanelPosition = hoverPosition;

            hoverPosition.X = hoverPosition.X + panelBattery.Location.X - 60;
            hoverPosition.Y = hoverPosition.Y + panelBattery.Location.Y - 30;

            toolTipBattery.Show(this.milliVoltageCard.ToString() + " mV", panelMoniror, hoverPosition.X, hoverPosition.Y, 1000);
        }

        /// <summary>
        /// Marks the workstation as unlocked by the card before anything else. When InvokeRequired,
        /// it runs AddRSSI synchronously on the UI thread, and a failure there is reported in a
        /// message box.
        /// </summary>
        public void HandleRSSIReceived(byte rssi, int voltage, byte workStationState)
        {
            IsUnlockByIluton = true;
            try
            {
                if (chartRSSI.InvokeRequired)
                {
                    var p = new HandleInfo(AddRSSI);
                    this.Invoke(p, new object[] { rssi, voltage, workStationState });
                }
            }
            catch
            {
                MessageBox.Show("Handle packet receive failure!");
            }
        }

        /// <summary>
        /// Handles one packet in this order: state check, buffer write, chart and label refresh,
        /// slot advance, then the lock decision. The decision must follow the advance because
        /// AdjudgeLock reads the six slots just before RSSIIndex.
        /// </summary>
        public void AddRSSI(byte rssi, int voltage, byte workStationState)
        {
            //Pc is not unlock by Iluton
            if(workStationState == CONSTANTS.ENUM_WORDSTATION_NOT_UNLOCK_BY_ILUTON)
            {
                // This state clears the buffers and chart, shows 0% and a red marker, and skips
                // the lock decision entirely. RSSIIndex is now 0, so the label shows the 95
                // placeholder.
                ResetMonitor();
                ShowBattery(0);
                this.CardIsOnline = false;

                labelSingleRSSI.Text = "RSSI :  - " + rssiBufferShow[RSSIIndex].ToString() + " dBm";
                this.panelCardOnline.BackColor = Color.Red;

                return;
            }

            //Package RSSI is invaild
            if (rssi >= -RSSI_INVALID_VALUE)
            {
                // For the lock check, an invalid packet stores a value 5 dB weaker than the
                // threshold, e.g. 70 when LOCK_RSSI_BASE is -65, so it pulls the weighted sum
                // negative; the chart shows 95 instead. The battery and the moving average are
                // left as they are.
                this.rssiBufferAdjudge[RSSIIndex] = (byte)(5 - LOCK_RSSI_BASE); //Out of range iLuton card
                this.rssiBufferShow[RSSIIndex] = 95;
                this.invalidRSSIReceived++;
                this.panelCardOnline.BackColor = Color.Red;
                this.CardIsOnline = false;
            }
            else
            {
                //Show battery
                HandleBattery(voltage);

                // A valid packet ends the invalid streak, goes into both buffers and moves the
                // average and the threshold.
                this.invalidRSSIReceived = 0;
                this.rssiBufferAdjudge[RSSIIndex] = rssi;
                this.rssiBufferShow[RSSIIndex] = rssi;
                AutoAdjudgeBase(rssi);

                this.panelCardOnline.BackColor = Color.Lime;
                this.CardIsOnline = true;
            }

            // The series is rebuilt from oldest to newest. RSSIIndex still points at the slot just
            // written, so i = 29 reads that slot and i = 0 reads the one after it, which is the
            // oldest.
            this.chartRSSI.Series[0].Points.Clear();

            labelSingleRSSI.Text = "RSSI :  - " + rssiBufferShow[RSSIIndex].ToString() + " dBm";

            for (int i = 0; i < RSSI_COUNT; i++)
            {
                this.chartRSSI.Series[0].Points.AddXY(i, rssiBufferShow[(RSSIIndex + i + 1) % RSSI_COUNT]);
            }

            //Lock/unlock window
            if (rssiPacketReceived < ADJUDGE_LOCK_COUNT) rssiPacketReceived++;
            // Advances the ring slot, wrapping from 29 back to 0.
            RSSIIndex = (RSSIIndex + 1) % RSSI_COUNT;

            if (workStationState == CONSTANTS.ENUM_WORKSTATION_UNLOCKED && AdjudgeLock()) //Work station is unlock and adjudge is true -> countdown lock
            {
                // With ADJUDGE_DELAY_COUNT at 4, the warning can appear on the fourth consecutive
                // lock verdict. It appears only if none is already showing and GetIdleTickCount
                // reports at least 2000.
                timesPollingLock++;
                if (timesPollingLock >= ADJUDGE_DELAY_COUNT)
                {
                    //check timestamp to avoid NSWarning lock theif while you using computer
                    if (!WarningLock.Instance.Visible && Utility.Utility.GetLastUserInput.GetIdleTickCount() >= 2000)
                    {
                        WarningLock.Instance.Show();
                    }
                }
            }
            else //Work station is lock=> reset lock
            {
                // Any packet that is not both unlocked and judged for lock restarts the count and
                // withdraws a visible warning.
                timesPollingLock = 0;
                if (WarningLock.Instance.Visible)
                {
                    WarningLock.Instance.Hide();
                }
            }
        }

        /// <summary>
        /// Adjudge is lock or unlock theft when card key if offline
        /// </summary>
        public bool AdjudgeLock()
        {
            // Four or more consecutive invalid packets mean lock at once; with fewer than six
            // packets since the last reset, no verdict based on signal is given.
            if (this.invalidRSSIReceived >= LOCK_MAX_TIMEOUT_COUNT)
            {
                return true;
            }
            else if (this.rssiPacketReceived < ADJUDGE_LOCK_COUNT)
            {
                return false;
            }
            else
            {
                float sum = 0;
                float rssi;
                // Weights the last six samples 1..6, the newest heaviest. Each term is the sample
                // in dBm minus the threshold, so a negative total means the recent signal is on
                // balance weaker. With a threshold of -65, samples -60, -60, -60, -70, -70, -70
                // give 5+10+15-20-25-30 = -45, so lock.
                for (int i = 0; i < ADJUDGE_LOCK_COUNT; i++)
                {
                    // Adding RSSI_COUNT keeps the index non-negative before the modulo: RSSIIndex
                    // 2 and i 0 give (30+2+0-6)%30 = 26, and i = 5 reads RSSIIndex - 1, the newest
                    // sample.
                    int nextIndex = (RSSI_COUNT + RSSIIndex + i - ADJUDGE_LOCK_COUNT) % RSSI_COUNT;
                    rssi = 0 - rssiBufferAdjudge[nextIndex];
                    sum += (i + 1) * (rssi - LOCK_RSSI_BASE);
                }

                if (sum < 0)
                {
                    return true;
                }
                else return false;
            }
        }

        #region Timer Check All Elements should be run when button start is clicked
        /// <summary>
        /// Creates the stopped scan timer and loads the stored password-warning setting; this must
        /// run before anything calls ScanResetAll.
        /// </summary>
        private void timerCheckAllElementsInit()
        {
            this.timerCheckAllElements = new System.Windows.Forms.Timer();
            this.timerCheckAllElements.Interval = 1000; //1s;
            this.timerCheckAllElements.Enabled = false;
            this.timerCheckAllElements.Tick += new System.EventHandler(handleCheckAllState);
            EnableAutoWarningPassword = GetWarningConfig();
        }

        /// <summary>
        /// Runs one step per tick. Each CHECK state tests one condition and moves either to the
        /// next CHECK state, ticking its item and darkening the next label, or to its ERROR state,
        /// which reports on the following tick. A fully successful pass takes seven ticks, about
        /// seven seconds.
        /// </summary>
        private void handleCheckAllState(Object sender, EventArgs e)
        {
            DialogResult result;
            switch (scanState)
            {
                case ScanAllElementsState.CHECK_SERVICE_RUNNING:
                    // CheckIlutonService is evaluated first, so it can set NamedPipeConnection
                    // when the service is stopped, which selects the message shown in
                    // ERROR_START_SERVICE.
                    if (CheckIlutonService() && NamedPipeConnection)
                    {
                        this.labelScanService.ForeColor = Color.Blue;
                        this.panelTickService.Visible = true;
                        checkTimeoutCount = 0; //Reset timeout;
                        this.labelScanDriver.ForeColor = Color.Black;
                        scanState = ScanAllElementsState.CHECK_SERIAL_DRIVER;
                    }
                    else
                    {
                        this.labelScanService.ForeColor = Color.Red;
                        scanState = ScanAllElementsState.ERROR_START_SERVICE;
                    }
                    break;

                case ScanAllElementsState.CHECK_SERIAL_DRIVER:
                    if (CheckSerialPort())
                    {
                        this.labelScanDriver.ForeColor = Color.Blue;
                        this.panelTickDriver.Visible = true;
                        checkTimeoutCount = 0; //Reset timeout;
                        this.labelScanDongle.ForeColor = Color.Black;
                        scanState = ScanAllElementsState.CHECK_USB_DONGLE;
                    }
                    else
                    {
                        this.labelScanDriver.ForeColor = Color.Red;
                        scanState = ScanAllElementsState.ERROR_SERIAL_DRIVER;
                    }
                    break;

                case ScanAllElementsState.CHECK_USB_DONGLE:
                    if (DongleIsConnection)
                    {
                        this.labelScanDongle.ForeColor = Color.Blue;
                        this.panelTickDongle.Visible = true;
                        checkTimeoutCount = 0; //Reset timeout;
                        this.labelScanCard.ForeColor = Color.Black;
                        scanState = ScanAllElementsState.CHECK_ILUTON_CARD;
                    }
                    else
                    {
                        this.labelScanDongle.ForeColor = Color.Red;
                        scanState = ScanAllElementsState.ERROR_USB_DONGLE;
                    }
                    break;

                case ScanAllElementsState.CHECK_ILUTON_CARD:
                    if (CardIsOnline)
                    {
                        this.labelScanCard.ForeColor = Color.Blue;
                        this.panelTickCard.Visible = true;
                        checkTimeoutCount = 0; //Reset timeout;
                        this.labelScanPassword.ForeColor = Color.Black;
                        scanState = ScanAllElementsState.CHECK_PASSWORD_CHANGED;
                    }
                    else
                    {
                        this.labelScanCard.ForeColor = Color.Red;
                        scanState = ScanAllElementsState.ERROR_ILUTON_CARD;
                    }
                    break;

                case ScanAllElementsState.CHECK_PASSWORD_CHANGED:
                    if (PasswordIsOk)
                    {
                        this.labelScanPassword.ForeColor = Color.Blue;
                        this.panelTickPassword.Visible = true;
                        checkTimeoutCount = 0; //Reset timeout;
                        this.labelScanUnlock.ForeColor = Color.Black;
                        scanState = ScanAllElementsState.CHECK_UNLOCK_BY_ILUTON;
                    }
                    else
                    {
                        this.labelScanPassword.ForeColor = Color.Red;
                        scanState = ScanAllElementsState.ERROR_PASSWORD_CHANGED;
                    }
                    break;

                case ScanAllElementsState.CHECK_UNLOCK_BY_ILUTON:
                    if (IsUnlockByIluton)
                    {
                        this.labelScanUnlock.ForeColor = Color.Blue;
                        this.panelTickUnlock.Visible = true;
                        scanState = ScanAllElementsState.ALL_ELEMENTS_OK;
                    }
                    else
                    {
                        this.labelScanUnlock.ForeColor = Color.Red;
                        scanState = ScanAllElementsState.ERROR_UNLOCK_BY_ILUTON;
                    }
                    break;
                case ScanAllElementsState.ALL_ELEMENTS_OK:
                    // Each terminal case sets CHECK_ALL_DONE before its modal box, so any tick
                    // handled while the box is open falls to the default branch and ends the scan
                    // instead of repeating the message.
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    MessageBox.Show("Scan completed. If you have any question, contact us!", "Scan completed", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    break;
                case ScanAllElementsState.ERROR_START_SERVICE:
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    // CheckIlutonService sets NamedPipeConnection to true when the service is
                    // missing or stopped, so that case gets the "not running" text; a running
                    // service with no pipe connection gets the other one.
                    if (NamedPipeConnection)
                    {
                        result = MessageBox.Show("Iluton Controller Serivice is not running! Help?", "Error service", MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
                        if(result == DialogResult.OK)
                        {
                            OpenFileSuport(ScanAllElementsState.ERROR_START_SERVICE, "CheckService.pdf");
                        }
                    }
                    else
                    {
                        result = MessageBox.Show("Can not connect to service! Please reset your computer! Help?", "Error service", MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
                        if (result == DialogResult.OK)
                        {
                            OpenFileSuport(ScanAllElementsState.ERROR_START_SERVICE, "CheckService.pdf");
                        }
                    }
                    break;
                case ScanAllElementsState.ERROR_SERIAL_DRIVER:
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    result = MessageBox.Show("No serial port is available! Update driver?", "Error Serial Port", MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
                    if (result == DialogResult.OK)
                    {
                        OpenFileSuport(ScanAllElementsState.ERROR_SERIAL_DRIVER, "CheckSerialDriver.pdf");
                    }
                    break;
                case ScanAllElementsState.ERROR_USB_DONGLE:
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    MessageBox.Show("Connect to USB Dongle failure! Replace it and try again!", "Error USB Dongle", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case ScanAllElementsState.ERROR_ILUTON_CARD:
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    MessageBox.Show("Card is not in area!", "Error iLuton Card", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
                case ScanAllElementsState.ERROR_PASSWORD_CHANGED:
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    // Turning the automatic warning off first stops SetPasswordIsOk(false) from
                    // asking the same question again until a true report re-arms it.
                    EnableAutoWarningPassword = false;
                    ShowWarningPassword();
                    break;
                case ScanAllElementsState.ERROR_UNLOCK_BY_ILUTON:
                    scanState = ScanAllElementsState.CHECK_ALL_DONE;
                    // Accepting asks subscribers to lock through the same event the WarningLock
                    // timeout uses.
                    if (MessageBox.Show("You don't unlock window by iLuton! Lock window now?", "Warning unlock", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
                    {
                        if (AdjudgeLockIsTrue != null)
                        {
                            AdjudgeLockIsTrue();
                        }
                    }
                    break;
                default:
                    break;
            }
            // ScanResetAll stops the timer and returns to idle once
            // CONSTANTS.TIMEOUT_SCAN_ELEMENTS_S ticks pass without a successful step, or after a
            // terminal message has been shown.
            checkTimeoutCount++;
            if (checkTimeoutCount >= CONSTANTS.TIMEOUT_SCAN_ELEMENTS_S || scanState == ScanAllElementsState.CHECK_ALL_DONE)
            {
                //Timer tick until get all elements info and stop
                ScanResetAll();
            }
        }
        /// <summary>
        /// EnableCheckPassword is cleared while the modal box is open, so a second call in that
        /// time returns without stacking another box, and it is set again once the box returns. Yes
        /// asks the host to show its main form; No stores "Disable" so the automatic warning stays
        /// off after a restart.
        /// </summary>
        private void ShowWarningPassword()
        {
            if (EnableCheckPassword)
            {
                EnableCheckPassword = false;
                DialogResult result = MessageBox.Show("Password is changed or Auto login is disable." + Environment.NewLine + "Do you want to update iLuton?", "Password is changed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.None)
                {
                    EnableCheckPassword = true;
                }

                if (result == DialogResult.Yes)
                {
                    if(MonitorRequestCallback != null)
                    {
                        MonitorRequestCallback(MonitorRequestType.MONITOR_REQUEST_SHOW_MAIN, 0); /*show main form*/
                    }
                }
                else if (result == DialogResult.No)
                {
                    WriteConfigWarning("Disable");
                }
            }
        }
        /// <summary>
        /// Returns the scan page to its starting look (ticks hidden, labels grey, Scan button
        /// visible), stops the timer and goes idle. The tab switches and the close handler also
        /// call it when no scan is running.
        /// </summary>
        private void ScanResetAll()
        {
            this.panelTickCard.Visible = false;
            this.panelTickDriver.Visible = false;
            this.panelTickDongle.Visible = false;
            this.panelTickPassword.Visible = false;
            this.panelTickUnlock.Visible = false;
            this.panelTickService.Visible = false;

            this.labelScanCard.ForeColor = Color.DarkGray;
            this.labelScanDongle.ForeColor = Color.DarkGray;
            this.labelScanDriver.ForeColor = Color.DarkGray;
            this.labelScanPassword.ForeColor = Color.DarkGray;
            this.labelScanService.ForeColor = Color.DarkGray;
            this.labelScanUnlock.ForeColor = Color.DarkGray;

            this.buttonRunScan.Visible = true;
            this.timerCheckAllElements.Stop();
            scanState = ScanAllElementsState.IDLE_SCAN_SATE;
        }

        /// <summary>
        /// Looks the service up by exact name among the installed services and returns true only if
        /// it is found and running. An exception returns false without touching
        /// NamedPipeConnection.
        /// </summary>
        private bool CheckIlutonService()
        {
            try
            {
                var myServices = ServiceController.GetServices();
                var ilutonService = myServices.FirstOrDefault(s => s.ServiceName.Equals("Iluton Controller Service"));
                if (ilutonService == null || ilutonService.Status != ServiceControllerStatus.Running)
                {
                    NamedPipeConnection = true; //Rule out Named Pipe Error when the service is not running
                    return false;
                }
                else return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts only from idle: it hides the button so it can't be pressed again, marks the first
        /// item black and asks the host for the password status. The password step is reached on
        /// the fifth tick.
        /// </summary>
        private void buttonRunScan_Click(object sender, EventArgs e)
        {
            if (scanState == ScanAllElementsState.IDLE_SCAN_SATE) //No check all process is running now
            {
                this.buttonRunScan.Visible = false;
                scanState = ScanAllElementsState.CHECK_SERVICE_RUNNING;
                checkTimeoutCount = 0; //Reset timeout;
                this.labelScanService.ForeColor = Color.Black;
                timerCheckAllElements.Start();
                if (MonitorRequestCallback != null)
                {
                    MonitorRequestCallback(MonitorRequestType.MONITOR_REQUEST_GET_PASSWORD, 0);
                }
            }
        }

        public void SetNamedPipe(bool status)
        {
            NamedPipeConnection = status;
        }
        /// <summary>
        /// On a change from true to false, a NOT_UNLOCK packet goes through HandleRSSIReceived to
        /// clear the chart and battery. That call sets IsUnlockByIluton to true, so the assignment
        /// after it is what leaves the flag false.
        /// </summary>
        public void SetUnlockByIluton(bool status)
        {
            if (IsUnlockByIluton == true && status == false)
            {
                HandleRSSIReceived(0, 0, CONSTANTS.ENUM_WORDSTATION_NOT_UNLOCK_BY_ILUTON);
            }
            IsUnlockByIluton = status;
        }
        public void SetDongleConnection(bool status)
        {
            DongleIsConnection = status;
        }
        /// <summary>
        /// A true report while the warning is off re-enables it and stores "Enable". A false report
        /// shows the warning only while it is enabled and then turns it off, so a run of false
        /// reports produces a single box until a true report re-arms it.
        /// </summary>
        public void SetPasswordIsOk(bool status)
        {
            if(EnableAutoWarningPassword == false & status == true) //Return state back;
            {
                WriteConfigWarning("Enable");
                EnableAutoWarningPassword = true;
            }
            PasswordIsOk = status;
            if (status == false)
            {
                if (EnableAutoWarningPassword == true)
                {
                    ShowWarningPassword();
                    EnableAutoWarningPassword = false;
                }
            }
        }
        public void SetCardOnline(bool status)
        {
            CardIsOnline = status;
        }

        /// <summary>
        /// Succeeds when at least one serial port belongs to a device that matches the manufacturer
        /// and driver-service filter below and both of the hardware IDs checked. It first maps each
        /// port's PNP device ID to its port name through WMI, then matches the filtered PnP devices
        /// against that map.
        /// </summary>
        private bool CheckSerialPort()
        {
            List<string> portList = new List<string>();
            Dictionary<string, string> pnpIdToPortName = new Dictionary<string, string>();

            var scope = new ManagementScope(@"\\" + Environment.MachineName + @"\root\CIMV2");

            var portQuery = new SelectQuery("Win32_SerialPort", "", new[] { "PNPDeviceID", "DeviceID" });
            // The using declarations dispose the searchers and result collections when the method
            // returns.
            using var portSearcher = new ManagementObjectSearcher(scope, portQuery);
            using var portCollection = portSearcher.Get();
            foreach (ManagementObject port in portCollection)
            {
                try
                {
                    var portDeviceID = port["DeviceID"] as string;
                    var portPnpID = port["PNPDeviceID"] as string;
                    // Ports lacking either ID are skipped. A duplicate PNP ID makes Add throw, and
                    // the catch skips that port.
                    if (!String.IsNullOrEmpty(portDeviceID) && !String.IsNullOrEmpty(portPnpID))
                        pnpIdToPortName.Add(portPnpID, portDeviceID);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            var pnpQuery = new SelectQuery("Win32_PnPEntity", @"Manufacturer = 'Silicon Labs' AND Service = 'silabser'", new[] {"HardwareID", "PNPDeviceID"});
            using var pnpSearcher = new ManagementObjectSearcher(scope, pnpQuery);
            using var pnpCollection = pnpSearcher.Get();
            foreach (ManagementObject hit in pnpCollection)
            {
                try
                {
                    var hardwareId = (string[])hit["HardwareID"];
                    // The HardwareID list must contain both exact strings, so a device listing
                    // only one of them is ignored.
                    if (hardwareId == null || hardwareId.Length < 2 ||
                        !hardwareId.Contains("USB\\VID_10C4&PID_EA60") ||
                        !hardwareId.Contains("USB\\VID_10C4&PID_EA60&REV_0100"))
                        continue;

                    var pnpID = hit["PNPDeviceID"] as string;
                    // A null PNPDeviceID makes ContainsKey throw, and the empty catch treats it as
                    // a skip.
                    if (pnpIdToPortName.ContainsKey(pnpID))
                    {
                        portList.Add(pnpIdToPortName[pnpID]);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (portList.Count > 0)
            {
                return true;
            }
            else return false;
        }

        private void Monitor_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The first time a help document is needed, it is written from the embedded resource to
        /// the Help folder under common application data; later calls reuse the existing file. The
        /// file path is then started. Any exception is swallowed, so a failed open shows nothing.
        /// </summary>
        private void OpenFileSuport(ScanAllElementsState type, string fileName)
        {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ILUTon\Help\";
            string filePath = folderPath + fileName;
            try
            {
                if (!File.Exists(folderPath + fileName))
                {
                    Directory.CreateDirectory(folderPath);
                    File.Create(filePath).Close();
                    switch (type)
                    {
                        case ScanAllElementsState.ERROR_START_SERVICE:
                            File.WriteAllBytes(filePath, Resources.CheckService);
                            break;
                        case ScanAllElementsState.ERROR_SERIAL_DRIVER:
                            File.WriteAllBytes(filePath, Resources.CheckSerialDriver);
                            break;
                    }
                }

                //Open pdf by default viewer
                Process.Start(filePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overwrites the warning file with the given text, creating the folder and file when they
        /// are missing. Errors are ignored, while the caller's in-memory flag still changes.
        /// </summary>
        private void WriteConfigWarning(string context)
        {
            try
            {
                if (!File.Exists(warningFile))
                {
                    //Create not exist path
                    Directory.CreateDirectory(warningFolder);
                    File.Create(warningFile).Close();
                }

                //Write file
                File.WriteAllText(warningFile, context);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false only when the file exists and holds exactly "Disable"; a missing file, any
        /// other text or a read error all leave the warning enabled.
        /// </summary>
        private bool GetWarningConfig()
        {
            try
            {
                if (File.Exists(warningFile))
                {
                    if (File.ReadAllText(warningFile) == "Disable") return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
            return true;
        }
        #endregion Timer Check All Elements
    }
}
