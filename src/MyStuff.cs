/*
 * Timestamps each message and writes it to the console and to a log file opened at startup, and
 * creates CSV result files named the same way. Both file names join the executable's name with a
 * time to the second, so every name is unique per second.
 */
using System;
using System.IO;


namespace Anagram
{
    class AnagramException : Exception
    {
        public AnagramException(string message) : base(message)
        {

        }
    }

    class ConsoleLog
    {
        private StreamWriter logFile;
        private bool writeToFile = true;
        private string logFileName;
        private DateTime fileOpenTime;

        public DateTime FileOpenTime
        {
            get { return fileOpenTime; }
        }

        public ConsoleLog()
        {

            if (writeToFile)
            {
                fileOpenTime = DateTime.Now;

                // Hyphens replace colons in the time part because colons can't appear in Windows
                // file names.
                logFileName = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name) + " - " + fileOpenTime.ToString("yyyy-MM-dd HH-mm-ss") + ".log";

                // AppendText adds to any file with this name rather than replacing it.
                logFile = File.AppendText(logFileName);
            }
        }

        public void Write(string messge)
        {
            DateTime timeNow = DateTime.Now;

            Console.WriteLine(timeNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + messge);

            if (writeToFile)
            {
                logFile.WriteLine(timeNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + messge);
                // Flushing after every line keeps the file current if the process stops abruptly.
                logFile.Flush();
            }
        }
    }

    class Utils
    {
        ConsoleLog log;

        public Utils(ConsoleLog log)
        {
            this.log = log;
        }

        /// <summary>
        /// The caller owns the returned writer and must close it; a second call within the same
        /// second appends to the same file.
        /// </summary>
        public StreamWriter CreateCSVFile(string title)
        {
            string fileName;

            DateTime openTime = DateTime.Now;

            fileName = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name) + " - " + openTime.ToString("yyyy-MM-dd HH-mm-ss") + " " + title + ".csv";

            StreamWriter thisFile = File.AppendText(fileName);


            log.Write("*** file '" + fileName + "' opened ***");

            return thisFile;
        }
    }
}
