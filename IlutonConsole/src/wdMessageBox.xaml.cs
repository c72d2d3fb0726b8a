/*
 * Keeps one shared message box window, created through GetInstace under a lock, and holds its
 * model in a static field. The constructor reads that static model, so a window gets a model only
 * when it is built from GetInstace. When the model raises ExitEvent the window closes, and
 * Window_Closed clears both statics so the next GetInstace creates a new window.
 */
using Com.Ixrevio.Iluton.IlutonConsole.Utility;
using System;
using System.Windows;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    ///     Interaction logic for wdMessageBox.xaml
    /// </summary>
    public partial class wdMessageBox : Window
    {
        private static MessageBoxModel model;
        private static IlutonLogger logger = IlutonLogger.GetLogger("wdMessageBox");
        private static wdMessageBox instance;
        private static object objlock = new object();

        /// <summary>
        /// Only one window exists at a time. Every call replaces the static model, and an existing
        /// window is bound to the new one.
        /// </summary>
        public static wdMessageBox GetInstace(Parameters param)
        {
            lock (objlock)
            {
                model = new MessageBoxModel(param);
                if (instance == null)
                {
                    // The new window's constructor subscribes to and binds the model assigned
                    // above, so the else branch is needed only for a window that already exists.
                    instance = new wdMessageBox();
                }
                else
                {
                    model.ExitEvent += instance.ExitEventHandle;
                    instance.DataContext = model;
                }
                return instance;
            }
        }

        public wdMessageBox()
        {
            InitializeComponent();

            model.ExitEvent += ExitEventHandle;
            this.DataContext = model;
        }

        private void ExitEventHandle()
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void ChangeLanguage()
        {
            model.ChangeLanguage();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            instance = null;
            model = null;
        }
    }
}
