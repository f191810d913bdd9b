/*
 * Creates a fresh, auto-flushing CSV writer. It first deletes any earlier file of the same name,
 * and if the delete throws an IOException it retries every second until it succeeds.
 */
using System;
using System.IO;
using System.Threading;

namespace Anagram
{
    internal class Utils
    {
        private ConsoleLog log;

        public Utils(ConsoleLog thisLog)
        {
            log = thisLog;
        }

        public StreamWriter CreateCSVFile(string thisFilePrefix)
        {
            StreamWriter r;
            // The prefix may carry a path, so "out/report" gives "out/report.csv".
            string csvFileName = thisFilePrefix + ".csv";
            DateTime? fileDeleteRetry = null;
            if(File.Exists(csvFileName))
            {
                bool deleteFile = false;
                while(!deleteFile)
                {
                    try
                    {
                        //Delete previous version of the file
                        File.Delete(csvFileName);
                        deleteFile = true;
                    }
                    catch (IOException)
                    {
                        // The wait is logged on the first failure and then only after more than 60
                        // seconds have passed since the last message, while retries go on without
                        // limit.
                        if(!fileDeleteRetry.HasValue || ((DateTime.Now - fileDeleteRetry.Value).TotalSeconds > 60))
                        {
                            log.Write("waiting for csv file to be released");
                            fileDeleteRetry = DateTime.Now;
                        }

                        Thread.Sleep(1000);
                    }
                }
                Thread.Sleep(1000);
            }
            r = File.CreateText(csvFileName);
            r.AutoFlush = true;

            return r;
        }
    }
}
