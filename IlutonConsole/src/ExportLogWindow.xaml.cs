/*
 * Provides a window that picks a date range and an existing output folder for exporting the
 * working time log, then hands the actual export to whoever subscribes to ExportLog. The date
 * setters keep the start no later than the end by moving the other bound. Export_Click validates
 * the inputs, turns the controls off and runs the handler on a BackgroundWorker.
 * Worker_RunWorkerCompleted turns the controls back on and shows the handler's returned text or
 * the exception message. The chosen folder is persisted in the settings and used as the default
 * the next time.
 */
using System;
using System.Windows;
using System.IO;
using System.ComponentModel;
using System.Windows.Controls;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Interaction logic for ExportLogWindow.xaml
    /// </summary>
    public partial class ExportLogWindow : Window, INotifyPropertyChanged
    {
        BackgroundWorker worker;
        ExportLogDataContext dataContext;
        DateTime startDateLog;
        DateTime endDateLog;
        /// <summary>
        /// Receives start date, end date, this window, folder and the e-mail prefix and returns a
        /// text to show; with several subscribers only the last one's return value is used.
        /// </summary>
        public event Func<DateTime, DateTime, Window, string, string, string> ExportLog;
        
        public bool IsEnableControl { get; set; }

        private string Email { get; }

        public ExportLogWindow(string email)
        {
            // For example "user@host" becomes "user@host_", while a null or blank e-mail gives an
            // empty prefix, so the handler can put it in front of a file name.
            Email = string.IsNullOrWhiteSpace(email) ? "" : (email + "_");
            dataContext = new ExportLogDataContext();
            InitializeComponent();
            worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;


            initText();
            // Both dates start at today's midnight, so the initial range is a single day.
            startDateLog = DateTime.Now.Date;
            endDateLog = DateTime.Now.Date;
            if(Properties.Settings.Default.FolderTimeLog !="")
            {
                FolderPath = Properties.Settings.Default.FolderTimeLog;
            }   
            else
            {
                FolderPath= Environment.GetFolderPath(Environment.SpecialFolder.Personal)??"";
            }
            OnPropertyChanged(nameof(FolderPath));
            DataContext = this;

            IsEnableControl = true;
        }

        void initText()
        {
            Title = dataContext.ExportWorkingTimeLogTitle;
            labelFrom.Content = dataContext.FromTitle;
            labelTo.Content = dataContext.ToTitle;
            labelBrowser.Content = dataContext.BrowseTitle;
            labelExport.Content = dataContext.ExportTitle;
        }

        /// <summary>
        /// Runs on the UI thread. The grid is enabled again before the result text is shown; a
        /// failed export shows its error, and with no handler there is no result to show.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsEnableControl = true;
            OnPropertyChanged(nameof(IsEnableControl));

            if (e.Error != null) MessageBox.Show(e.Error.Message);
            else if (e.Result != null) MessageBox.Show(e.Result.ToString());
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread, not the UI thread, and the result stays null when no
            // handler is attached.
            e.Result = ExportLog?.Invoke(StartDateLog, EndDateLog, this, FolderPath, Email);
        }


        /// <summary>
        /// Start date select
        /// </summary>
        public DateTime StartDateLog
        {
            get { return startDateLog.Date; }
            set {
                // Dropping the time part keeps both fields at midnight, so Days gives whole-day
                // differences.
                startDateLog = value.Date;
                // For example, setting the start to the 10th while the end is the 8th moves the
                // end to the 10th as well; the nested setter then sees no conflict, so there is no
                // loop.
                if(startDateLog.Subtract(endDateLog).Days > 0)
                {
                    EndDateLog = startDateLog;
                    OnPropertyChanged(nameof(EndDateLog));
                }
            }
        }

        /// <summary>
        /// End date select
        /// </summary>
        public DateTime EndDateLog
        {
            get { return endDateLog; }
            set {
                endDateLog = value.Date;
                // The mirror case: an end earlier than the start pulls the start back to the same
                // day.
                if (endDateLog.Subtract(startDateLog).Days < 0)
                {
                    StartDateLog = endDateLog;
                    OnPropertyChanged(nameof(StartDateLog));
                }
            }
        }

        /// <summary>
        /// Date today
        /// </summary>
        public DateTime DateToday { get { return DateTime.Now.Date; } }


        /// <summary>
        /// File path and name to save
        /// </summary>
        public string FolderPath { get; set; }


        /// <summary>
        /// Event for notification
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Event property changed handle
        /// </summary>
        /// <param name="propertyName">name property changed</param>
        private void OnPropertyChanged(string propertyName = null)
        {           
            // Notifications go through the application dispatcher because handlers may run on
            // other threads; when Application.Current is null nothing is raised.
            Application.Current?.Dispatcher.Invoke(() => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); });
        }


        void Browser_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                SelectedPath = Properties.Settings.Default.FolderTimeLog
            };

            System.Windows.Forms.DialogResult result = folder.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                if (!string.IsNullOrEmpty(Properties.Settings.Default.FolderTimeLog)) Properties.Settings.Default.FolderTimeLog = folder.SelectedPath;
                FolderPath = folder.SelectedPath;
                // The setting is overwritten with the chosen folder and saved every time the user
                // confirms, so it becomes the default for the next window.
                Properties.Settings.Default.FolderTimeLog = folder.SelectedPath;
                Properties.Settings.Default.Save();

                OnPropertyChanged(nameof(FolderPath));
            }
        }

        /// <summary>
        /// Function on checking failed when you click the button export
        /// </summary>
        /// <param name="sender">sender is the codeblock call function</param>
        /// <param name="e"></param>
        void Export_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order: an empty folder, a folder that no longer exists, then the
            // date order, and the first failure shows its message and stops the export.
            if (string.IsNullOrEmpty(FolderPath))
            {
                MessageBox.Show(dataContext.Message_PleaseChooseFolderToSave);
                return;
            }

            if (!Directory.Exists(FolderPath))
            {
                MessageBox.Show(dataContext.Message_FolderIsNotExist);
                return;
            }

            // The date setters already keep the start no later than the end, so this only repeats
            // that rule before starting.
            if (startDateLog.Subtract(endDateLog).Days > 0)
            {
                MessageBox.Show(dataContext.Message_DateSelectInvalid);
                return;
            }

            // The controls are disabled before the worker starts, so a second click cannot call
            // RunWorkerAsync while the worker is still busy.
            IsEnableControl = false;
            OnPropertyChanged(nameof(IsEnableControl));
            worker.RunWorkerAsync();
        }

    }
}
