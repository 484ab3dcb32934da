/*
 * Writes timestamped lines to the console and, when logging is enabled, to a per-user log file
 * that is opened on the first write. The typed LogString drops an entry entirely, console
 * included, unless logging and the flag for its LogEntryType are both on. The untyped overload
 * always prints to the console and gates only the file. LogApplicationClosed closes the writer and
 * sets isClosed, after which no further file lines are written.
 */
using System;
using System.Text;
using System.IO;

namespace ObeliskServer.Utilities
{
    public static class LogFile
    {
        static bool             	isClosed;
        static System.IO.StreamWriter      logFile;

        public static string LogFilePath
        {
            get
            {
                return GetLogFilePath();
            }
        }

        /// <summary>
        /// Produces the name followed by each item quoted and comma-terminated, e.g. "Args: " with
        /// a and b gives Args: "a", "b", while a null or empty array appends EmptyText instead. The
        /// text goes through the typed LogString, so it is filtered by Type.
        /// </summary>
        public static void LogStringArray(string[] logStringArray, string ArrayName, string EmptyText, LogEntryType Type)
        {
            string data = ArrayName;
            
            if(logStringArray == null || logStringArray.Length <= 0)
                data += EmptyText; 
            else
            {
                foreach(string part in logStringArray)
                {
                    data += "\"" + part + "\", ";
                }
            }
            
            LogString(data, Type);
        }

        /// <summary>
        /// Produces the same text but logs it through the untyped LogString, so it always reaches
        /// the console.
        /// </summary>
        public static void LogStringArray(string[] logStringArray, string ArrayName, string EmptyText)
        {
            string data = ArrayName;

            if (logStringArray == null || logStringArray.Length <= 0)
                data += EmptyText;
            else
            {
                foreach (string part in logStringArray)
                {
                    data += "\"" + part + "\", ";
                }
            }

            LogString(data);
        }


        public static void LogString(string logString, LogEntryType Type)
        {
            if (Program.ClArgs.Logging == false)
                return;
            
        	// After closing, typed entries are dropped before the console write, unlike entries
        	// sent through the untyped overload.
        	if(isClosed == true)
            	return;

            if(Type == LogEntryType.Application && Program.ClArgs.LogAppMessages == false)
                return;
			
            if(Type == LogEntryType.Socket && Program.ClArgs.LogSocketMessages == false)
                return;

            if(Type == LogEntryType.Property && Program.ClArgs.LogProperties == false)
                return;
            
            if(Type == LogEntryType.Falcon && Program.ClArgs.LogFalconMessages == false)
                return;

            Console.WriteLine(GetOnlyTimeStampString() + " : " + logString);

            // log to file ony with clarg /logging
            if (logFile == null)
                OpenLogFile();

            if (logFile == null)
                return;


            string logText = GetTimeStampString() + " : ";
            logText += logString;

            logFile.WriteLine(logText);

           
        }

        public static void LogString(string logString)
        {
            // always log to console
            Console.WriteLine(GetOnlyTimeStampString() + " : " + logString);


            if (Program.ClArgs.Logging == false)
                return;

            if (isClosed == true)
                return;

            if (logFile == null)
                OpenLogFile();

            if (logFile == null)
                return;

            string logText = GetTimeStampString() + " : ";
            logText += logString;

            logFile.WriteLine(logText);
        }

        /// <summary>
        /// Overwrites any existing file at each start, writes UTF-16 and flushes after every line
        /// instead of buffering. Exceptions from the StreamWriter constructor propagate to whoever
        /// is logging.
        /// </summary>
        static void OpenLogFile()
        {
            if (Program.ClArgs.Logging == false)
                return;

            logFile = new StreamWriter(GetLogFilePath(), false, Encoding.Unicode);
            logFile.AutoFlush = true;
        	
        }

        static string GetLogFilePath()
        {
            string directory = AppHelper.GetUserAppDataPath();

            string fileName = "Zalriza Obelisk.log";

            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// File stamps carry the culture's short date plus the time, with milliseconds padded to
        /// three digits, so 7 ms becomes .007; console stamps omit the date.
        /// </summary>
        static string GetTimeStampString()
        {
            string stamp = "";
            DateTime now = DateTime.Now;

            stamp = now.ToShortDateString();
            stamp += " ";
            stamp += now.ToLongTimeString() + "." + now.Millisecond.ToString("d3");

            return stamp;
        }

        static string GetOnlyTimeStampString()
        {
            DateTime now = DateTime.Now;
            return now.ToLongTimeString() + "." + now.Millisecond.ToString("d3");
        }

        public static void LogApplicationClosed()
        {
            LogApplicationClosed("Application closed");
        }

        /// <summary>
        /// The closing text is written before isClosed is set, so it is the last line in the file.
        /// </summary>
        public static void LogApplicationClosed(string Text)
        {
            if (Program.ClArgs.Logging == false)
                return;

            LogString(Text);
            isClosed = true;

            if (logFile != null)
                logFile.Close();
        }
        
    }
}
