/*
 * Appends timestamped state rows to one CSV file per day under the common application data folder,
 * naming each file from the date, FullName and Email. Init must set those two values before
 * AddInfo is called. The first write for a day creates the file with a three-line header, and End
 * closes the writer. Every I/O error inside the write methods is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace Com.Ixrevio.Iluton
{
    public class CSVLogger
    {
        private string fileName = String.Empty;
        private string LogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon\\";



        private TextWriter tw;

        public string FullName { get; set; }
        public string Email { get; set; }

        public CSVLogger()
        {
            if (!Directory.Exists(LogPath)) 
            {
                Directory.CreateDirectory(LogPath);
            }
        }

        public void Init(String fullname, String email)
        {
            FullName = fullname;
            Email = email;
        }

        /// <summary>
        /// The header is the name, the email and the current clock's date, not the date of the row
        /// being logged.
        /// </summary>
        private void AddInitInfo(string fullname, string email, string time)
        {
            try
            {
                tw.WriteLine(fullname);
                tw.WriteLine(email);
                tw.WriteLine(time);
                tw.Flush();
            }
            catch(Exception)
            {

            }
        }

        public void AddInfo(DateTime time, string state)
        {
            try
            {

                // If no file exists for the row's date, a new one is started: the previous writer
                // is closed, and the new file lets other processes read it while it stays open.
                if (!File.Exists(LogPath + time.ToString("yyyy-MM-dd") + "_" + FullName + "_" + Email + ".csv"))
                {
                    fileName = LogPath + time.ToString("yyyy-MM-dd") + "_" + FullName + "_" + Email + ".csv";
                    tw?.Close();
                    tw = new StreamWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.UTF8);
                    AddInitInfo(FullName, Email, DateTime.Now.ToString("yyyy-MM-dd"));
                }


                if (tw != null)
                {
                    tw.WriteLine(time.ToString("yyyy-MM-dd HH:mm:ss") + "," + state);
                    tw.Flush();
                }
                else
                {
                    // Reached when the day's file already exists but this instance has no open
                    // writer. FileMode.Create truncates the file, so its old lines are read first
                    // and written back before the new row.
                    fileName = LogPath + time.ToString("yyyy-MM-dd") + "_" + FullName + "_" + Email + ".csv";

                    string[] lines = File.ReadAllLines(fileName);
                    tw = new StreamWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        tw.WriteLine(lines[i]);
                    }
                    tw.WriteLine(time.ToString("yyyy-MM-dd HH:mm:ss") + "," + state);
                    tw.Flush();
                }
                
            }
            catch(Exception)
            {

            }
        }

        public void End()
        {
            if (tw != null)
                tw.Close();
        }


    }


}
