namespace Com.Ixrevio.Iluton
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;

    /// <summary>
    /// use to log
    /// </summary>
    public abstract class IlutonLogger
    {
        /// <summary>
        /// name of this logger
        /// </summary>
        protected string Name { get; }

        /// <summary>
        /// version of this logger
        /// </summary>
        protected string Version { get; }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="name">name of file or module</param>
        /// <param name="version">version of module</param>
        protected IlutonLogger(string name, string version = null)
        {
            this.Name = name;
            this.Version = version;
        }

        /// <summary>
        /// write log
        /// </summary>
        /// <param name="log">log string</param>
        protected abstract void WriteLog(string log);

        /// <summary>
        /// generate log string
        /// </summary>
        /// <param name="time">time of log</param>
        /// <param name="log">log string</param>
        /// <param name="type">type of log</param>
        /// <param name="file">file of log</param>
        /// <param name="line">line of log</param>
        /// <returns></returns>
        private string StringLogFormat(DateTime time, string log, string type, string file, int line)
        {
            // A null or empty version leaves out the version bracket entirely.
            if(string.IsNullOrEmpty(this.Version))
            {
                // hh is a 12-hour clock, so tt supplies the AM/PM marker, e.g. 14:05 is written as
                // "02.05..." followed by PM; ffffff adds six fractional-second digits.
                return $"{time:yyyy-MM-dd hh.mm.ss ffffff tt} {type} {Name} [{file} : {line}] {log}";
            }
            else
                return $"{time:yyyy-MM-dd hh.mm.ss ffffff tt} {type} {Name} [{file} : {line}] [{this.Version}] {log}";
        }

        /// <summary>
        /// write a info message
        /// </summary>
        /// <param name="info">info message</param>
        public void Info(string info = "")
        {
            // The time is taken before the stack walk and formatting, so it reflects the moment of
            // the call.
            DateTime now = DateTime.Now;
            // Frame 1 is the caller of Info, since frame 0 is this method; the bracket gets the
            // caller's method name, and its line number reads 0 when no debug symbols are
            // available.
            var frame = new StackFrame(1, true);
            this.WriteLog(this.StringLogFormat(now, info, "INFO", frame.GetMethod().Name, frame.GetFileLineNumber()));
        }

        /// <summary>
        /// write a warning message
        /// </summary>
        /// <param name="info">warning message</param>
        public void Warn(string info)
        {
            var now = DateTime.Now;
            var frame = new StackFrame(1, true);
            this.WriteLog(this.StringLogFormat(now, info, "WARN", frame.GetMethod().Name, frame.GetFileLineNumber()));
        }

        /// <summary>
        /// write a error message
        /// </summary>
        /// <param name="info">error message</param>
        public void Error(string info)
        {
            DateTime now = DateTime.Now;
            var frame = new StackFrame(1, true);
            this.WriteLog(this.StringLogFormat(now, info, "ERROR", frame.GetMethod().Name, frame.GetFileLineNumber()));
        }

        /// <summary>
        /// get logger
        /// </summary>
        /// <param name="name">name of module or file</param>
        /// <param name="version">version of module</param>
        /// <returns></returns>
        public static IlutonLogger GetLogger(string name, string version = null)
        {
            // Every call creates a new IlutonLoggerFile; instances are not cached or shared.
            return new IlutonLoggerFile(name, version);
        }
    }
}
