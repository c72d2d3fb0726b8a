/*
 * Provides a dialog that collects a zip file path and a description for exporting the system log,
 * and only checks the path before closing with a positive result. The window binds to its own
 * properties, while an ExportLogDataContext only supplies the label and title texts. The default
 * path is the folder remembered in the settings, or the Personal folder when none is stored, plus
 * a file name stamped to the minute. Choosing a file through Browse stores its folder back into
 * the settings, so the next dialog opens there.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Interaction logic for ExportLogSystem.xaml
    /// </summary>
    public partial class ExportLogSystem : Window, INotifyPropertyChanged
    {

        private ExportLogDataContext dataContext;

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
            // The event is raised synchronously on the application dispatcher, and when
            // Application.Current is null no notification is raised at all.
            Application.Current?.Dispatcher.Invoke(() => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); });
        }


        /// <summary>
        /// Field file name
        /// </summary>
        public String FileName { set; get; }

        /// <summary>
        /// Field content description of zip file
        /// </summary>
        public string Description { set; get; }

        /// <summary>
        /// Init ExportLog
        /// </summary>
        public ExportLogSystem()
        {
            InitializeComponent();
            dataContext = new ExportLogDataContext();

            // An empty setting means no folder has been chosen yet through Browse.
            if(Properties.Settings.Default.FolderSystemLog!="")
            {
                // The format yyyyMMddHHmm uses local time, so two dialogs opened within the same
                // minute suggest the same name.
                FileName = String.Format("{0}\\{1:yyyyMMddHHmm}.zip", Properties.Settings.Default.FolderSystemLog, DateTime.Now);
            }   
            else
            {
                FileName = String.Format("{0}\\{1:yyyyMMddHHmm}.zip", Environment.GetFolderPath(Environment.SpecialFolder.Personal), DateTime.Now);
            }
                     
            // FileName is assigned before the data context is set, so the first binding pass reads
            // it without needing a change notification.
            DataContext = this;
            initTitle();
        }

        void initTitle()
        {
            Title = dataContext.ExportSystemLogTitle;
            titleZipFile.Content = dataContext.ZipFileTitle;
            titleDescription.Content = dataContext.DescriptionTitle;
            titleExport.Content = dataContext.ExportTitle;
            titleBrowser.Content = dataContext.BrowseTitle;
        }

        void Browser_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filter = "Zip file (.zip)|*.zip";
            saveDialog.FileName = FileName;
            saveDialog.RestoreDirectory = true;
            // The dialog opens in the folder of the current suggestion rather than the last
            // directory the system remembers.
            saveDialog.InitialDirectory = Path.GetDirectoryName(FileName);

            if (saveDialog.ShowDialog() != true) return;
            
            Application.Current?.Dispatcher.Invoke(() =>
            {
                FileName = saveDialog.FileName;
                // Only the folder is persisted; the file name is rebuilt from the clock on the
                // next open.
                Properties.Settings.Default.FolderSystemLog = Path.GetDirectoryName(FileName);
                Properties.Settings.Default.Save();
                OnPropertyChanged(nameof(FileName));
            });
        }

        /// <summary>
        /// Function check required input of form
        /// </summary>
        /// <param name="sender">Sender is codeblock call function</param>
        /// <param name="e">Click to export button</param>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Description is not checked, so an empty description is accepted.
            if (string.IsNullOrEmpty(FileName))
            {
                MessageBox.Show("Please choose file to save");
                return;
            }

            // A bare file name has an empty directory part, which Directory.Exists rejects, so it
            // gets the same message as a missing folder.
            if(!Directory.Exists(Path.GetDirectoryName(FileName)))
            {
                MessageBox.Show("Folder is not existed");
                return;
            }

            // Setting DialogResult closes the dialog, and the caller then reads FileName and
            // Description.
            DialogResult = true;
        }
    }
}
