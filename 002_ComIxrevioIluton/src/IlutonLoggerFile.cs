using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using System.Timers;

namespace Com.Ixrevio.Iluton
{
    public class IlutonLoggerFile : IlutonLogger
    {
        private ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();
        private System.Timers.Timer timer;
        private static string SourceFile;

        private bool isStarted = false;

        private static Mutex mutex = new Mutex();

        public IlutonLoggerFile(string name, string version = null) : base(name, version)
        {
            timer = new System.Timers.Timer();
            timer.Interval = 500f;
            timer.AutoReset = false;
            timer.Elapsed += Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (string.IsNullOrEmpty(SourceFile)) return;

            string log = "";

            while (logQueue.TryDequeue(out log))
            {
                try
                {
                    File.AppendAllText(SourceFile, log + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "Application";
                        eventLog.WriteEntry("Error in IlutonLoggerConsole.WriteLog() : " + ex.ToString(), EventLogEntryType.Error);
                    }
                }
            }

            timer.Start();
        }

        protected override void WriteLog(string log)
        {
            logQueue.Enqueue(log);
            if (!isStarted)
            {
                isStarted = true;
                timer.Start();
            }
        }

        public static void SetSource(string name)
        {
            try
            {
                string private_folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon";
                string folder = private_folder + "\\Logs";
                string sub_folder = folder + "\\" + DateTime.Now.ToString("yyyyMMdd");

                SourceFile = sub_folder + "\\" + name;

                CreateFolder(private_folder);
                CreateFolder(folder);
                CreateFolder(sub_folder);

                if (File.Exists(SourceFile))
                {
                }
                else
                {
                    File.Create(SourceFile).Close();

                    FileInfo fInfo = new FileInfo(SourceFile);
                    FileSecurity fsecurity = fInfo.GetAccessControl();

                    FileSystemAccessRule rule = new FileSystemAccessRule(
                          "Users", FileSystemRights.FullControl,
                          InheritanceFlags.None, PropagationFlags.None,
                          AccessControlType.Allow);

                    bool result;

                    fsecurity.ModifyAccessRule(AccessControlModification.Set, rule, out result);
                    if (result)
                        fInfo.SetAccessControl(fsecurity);
                }

                File.AppendAllText(SourceFile, Environment.NewLine);
            }
            catch (Exception e)
            {
                SourceFile = "";
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Error in IlutonLoggerConsole.SetSource() : " + e.ToString(), EventLogEntryType.Error);
                }
            }
        }

        private static void CreateFolder(string sFolderName)
        {
            try
            {
                if (Directory.Exists(sFolderName)) return;
                Directory.CreateDirectory(sFolderName);
            }
            catch (Exception)
            {
            }
        }
    }
}
