/*
 * Buffers formatted log lines in a per-instance queue and writes them, on a timer thread, to one
 * file that every instance shares. WriteLog only enqueues and, on its first call, starts a
 * one-shot 500 ms timer; each tick drains the queue into the file and rearms the timer. The path
 * lives in a static field set by SetSource, so until that call succeeds lines pile up in memory
 * while the timer keeps polling. A static mutex serialises appends across instances.
 */
namespace Com.Ixrevio.Iluton
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Security.AccessControl;
    using System.Threading;
    using System.Timers;

    /// <summary>
    /// logger file
    /// </summary>
    public class IlutonLoggerFile : IlutonLogger
    {
        /// <summary>
        /// Unnamed, so it orders appends only among threads of this process; static because every
        /// instance writes the same file.
        /// </summary>
        private static Mutex mutex = new Mutex();

        private System.Timers.Timer timer = null;

        private static string SourceFile;

        private ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Keeps WriteLog from restarting the timer on every call; after the first start the timer
        /// rearms itself.
        /// </summary>
        private bool isStarted = false;

        /// <summary>
        /// constucter
        /// </summary>
        /// <param name="name">name of module</param>
        /// <param name="version">version of module</param>
        public IlutonLoggerFile(string name, string version = null) : base(name, version)
        {
            this.timer = new System.Timers.Timer();
            this.timer.Interval = 500;
            // With AutoReset off each tick fires once, so a slow drain never overlaps the next
            // tick; Timer_Elapsed restarts it explicitly.
            this.timer.AutoReset = false;
            this.timer.Elapsed += this.Timer_Elapsed;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Until a source is set the lines wait in the queue, and the timer keeps running.
            if (string.IsNullOrEmpty(SourceFile))
            {
                this.timer.Start();
                return;
            }
            String log;

            // Drains lines added even while draining; a line whose append throws is reported to
            // the event log and dropped, not requeued.
            while (this.logQueue.TryDequeue(out log))
            {
                // Every logger appends to the same file, one at a time.
                mutex.WaitOne();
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
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            this.timer.Start();
        }

        /// <summary>
        /// write log to file
        /// </summary>
        /// <param name="log">log string</param>
        protected override void WriteLog(string log)
        {

            this.logQueue.Enqueue(log);

            if (!isStarted)
            {
                this.isStarted = true;
                this.timer.Start();
            }
        }

        /// <summary>
        /// set the file of logger file
        /// </summary>
        /// <param name="name"></param>
        public static void SetSource(string name)
        {
            try
            {
                string folderILUTon = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ILUTon";
                string folderLogs = folderILUTon + @"\Logs";
                // The folder is dated when SetSource runs, so later lines keep going to this file
                // until SetSource is called again.
                string folderDate = folderLogs + @"\" + DateTime.Now.ToString("yyyyMMdd");

                // Assigned before the folders exist; if any later step throws, the catch clears
                // it, so lines stay queued.
                SourceFile = folderDate + @"\" + name;

                CreateFolder(folderILUTon);
                CreateFolder(folderLogs);
                CreateFolder(folderDate);

                if (!File.Exists(SourceFile))
                {
                    // Only a newly created file gets the rule granting the Users group read and
                    // write; an existing file keeps its access list.
                    File.Create(SourceFile).Close();
                    FileInfo fileInfo = new FileInfo(SourceFile);
                    FileSecurity fileSecurity = fileInfo.GetAccessControl();
                    FileSystemAccessRule rule = new FileSystemAccessRule("Users", FileSystemRights.Read | FileSystemRights.Write, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                    bool modified;
                    fileSecurity.ModifyAccessRule(AccessControlModification.Set, rule, out modified);
                    if (modified)
                        fileInfo.SetAccessControl(fileSecurity);
                }
                // A blank line on every call separates runs appended to the same file.
                File.AppendAllText(SourceFile, Environment.NewLine);
            }
            catch (Exception ex)
            {
                SourceFile = "";
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry("Error in IlutonLoggerConsole.SetSource() : " + ex.ToString(), EventLogEntryType.Error);
                }
            }
        }


        /// <summary>
        /// Failures are ignored here; a folder that could not be created surfaces when SetSource
        /// creates or appends to the file.
        /// </summary>
        private static void CreateFolder(string sFolderName)
        {
            try
            {
                if (Directory.Exists(sFolderName))
                    return;
                Directory.CreateDirectory(sFolderName);
            }
            catch(Exception)
            {
            }

        }
    }
}
