/*
 * Appends timestamped lines to text files in the process's current directory, and WriteYarsaLog
 * and WriteException are thin routes into WriteLog with fixed file names. Write failures inside
 * WriteLog are caught and discarded.
 */
using System;
using System.IO;

namespace ComFunctionsLib.Helpers
{
    public static class ComFunctionLog
    {
        /// <summary>
        /// Each call writes one line as "&lt;local time&gt; : &lt;text&gt;" and creates the file if
        /// it is absent.
        /// </summary>
        public static void WriteLog(String PrintText, string fileName= "NFCLog.txt")
        {
            try
            {
                PrintText = string.Format("{0} : {1}", DateTime.Now, PrintText);
                File.AppendAllText(Path.Combine(Environment.CurrentDirectory, fileName), PrintText + System.Environment.NewLine);
            }
            catch (Exception) { }
        }
        public static void WriteYarsaLog(String PrintText)
        {
            WriteLog(PrintText, "YarsaLog.txt");
        }
        public static void WriteException(Exception ex)
        {
           // The innermost exception's message and the outer exception's stack trace are written
           // as two separate timestamped entries.
           WriteLog(ex.GetBaseException().Message, "ExceptionLog.txt");
            WriteLog(ex.StackTrace, "ExceptionLog.txt");
        }
    }
}
