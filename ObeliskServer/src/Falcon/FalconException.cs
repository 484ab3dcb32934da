/*
 * An exception that logs itself: every constructor that takes a message writes an entry through
 * WriteToLogFile, so just creating one records it. Callers can attach method names to a call stack
 * list, which the log entry prints newest first.
 */
using System;
using System.Collections.Generic;

namespace ObeliskServer.Falcon
{
    public class FalconException : Exception
    {

        /// <summary>
        /// Returns the stored list itself, so names added through it show up in later log entries.
        /// </summary>
        public List<string> Callstack
        {
            get
            {
                return callStack;
            }
        }

        protected List<string> callStack = new List<string>();

        /// <summary>
        /// The only constructor that writes nothing to the log.
        /// </summary>
        public FalconException()
            : base()
        {
        }

        public FalconException(string Message)
            : base(Message)
        {
            WriteToLogFile();
        }

        public FalconException(string Message, string Methode)
            : base(Message)
        {
            AddToCallStack(Methode);
            WriteToLogFile();
        }

        public FalconException(string Message, Exception InnerException)
            : base(Message, InnerException)
        {
            WriteToLogFile();
        }

        public FalconException(string Message, Exception InnerException, params string[] Methoden): base(Message, InnerException)
        {
            if (Methoden != null && Methoden.Length > 0)
            {
                foreach (string methode in Methoden)
                {
                    AddToCallStack(methode);
                }
            }

            WriteToLogFile();
        }

        public void AddToCallStack(string Text)
        {
            callStack.Add(Text);
        }

        /// <summary>
        /// Builds one line such as Exception ("B", "A", msg for a stack where A was added before B.
        /// It appends the inner message after a tab and passes the line to LogFile as a Falcon
        /// entry, which is dropped unless logging and Falcon messages are enabled.
        /// </summary>
        public void WriteToLogFile()
        {
            string data = "Exception (";

            if (callStack != null || callStack.Count > 0)
            {
                for (int i = callStack.Count - 1; i >= 0; i--)
                {
                    data += "\"" + callStack[i] + "\", ";
                }
            }

            data += Message;

            if (InnerException != null)
            {
                data += "\tInner Exception: " + InnerException.Message;
            }

            ObeliskServer.Utilities.LogFile.LogString(data, ObeliskServer.Utilities.LogEntryType.Falcon);
        }

    }
}
