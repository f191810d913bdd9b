/*
 * Writes each message with a time prefix to both the console and a log file, opening that file
 * lazily on the first Write. OpenFile takes the directory from the "log-directory" app setting or
 * falls back to an assembly folder, names the file from the entry assembly, the open time and the
 * optional Title, and replaces any existing file of that name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace Anagram
{
    public class ConsoleLog
    {
        private StreamWriter file = null;

        public string FileName = null;
        public string Directory = null;
        public DateTime fileOpenDate;
        public DateTime FileOpenTime;
        public string Title;
        
        public ConsoleLog()
        {
        }
        
        public void Close()
        {
            if (file != null)
                file.Close();
        }

        private void OpenFile()
        {
            this.Close();


            // - directory
            Directory = System.Configuration.ConfigurationManager.AppSettings.Get("log-directory");
            if (Directory == null || Directory == String.Empty)
            {
                // An absent or empty setting falls back to the folder of the calling assembly.
                Directory = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            }
            
            // - filename
            FileOpenTime = DateTime.Now;
            // For example, "<dir>/App - 2024-05-01 13-07-09 Nightly.log", with hyphens instead of
            // colons in the time.
            FileName = Path.Combine(Directory, Assembly.GetEntryAssembly().GetName().Name)
                + " - " + FileOpenTime.ToString("yyyy-MM-dd HH-mm-ss") + (string.IsNullOrEmpty(Title) ? "" : " " + Title) + ".log";

			if(File.Exists(FileName))
				File.Delete(FileName);
			
            file = File.CreateText(FileName);
            file.AutoFlush = true;
            fileOpenDate = DateTime.Today;
        }

        public void Write(string thisText)
        {
            if (file == null)
                OpenFile();

            string t = DateTime.Now.ToString("HH:mm:ss");
            if(thisText == null) thisText = string.Empty;
            // Only CRLF pairs are removed, so "a\r\nb" is written as "ab", while a lone "\n"
            // stays.
            string s = t + " " + thisText.Replace("\r\n", "");
            file.WriteLine(s);
            Console.WriteLine(s);
        }
        
    }
}
