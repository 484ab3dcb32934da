/*
 * Starts the Windows Forms application: reads the command line into a CommandLineArgs stored in
 * ClArgs, then either shows an information box or creates AppMain and runs it. With no user
 * arguments, or with showinfo as the first one, the info path runs and can also write the text to
 * a file. Otherwise the arguments are positional: the port, then five logging switches. A missing
 * or unparsable argument falls back to -1 for the port or false for a switch.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace ObeliskServer
{
    /// <summary>
    /// Filled by ParseCommandLineArgs; showInfo and showInfoFile select the info path instead of
    /// normal startup.
    /// </summary>
    internal class CommandLineArgs
    {
        public int Port;
        public bool Logging;
        public bool LogAppMessages;
        public bool LogSocketMessages;
        public bool LogProperties;
        public bool LogFalconMessages;
        
        public bool showInfo = false;
        public string showInfoFile = "";
    }


    static class Program
    {
        public static CommandLineArgs ClArgs = null;
        public static string[] args; 
        private static AppMain appMain = null;

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            

            // GetCommandLineArgs puts the program path at index 0, so user arguments start at
            // index 1.
            args = Environment.GetCommandLineArgs();
            ClArgs = ParseCommandLineArgs(args);

            if (ClArgs == null)
            {
                return;
            }

            if (ClArgs.showInfo)
            {
                ShowApplicationInfo(ClArgs.showInfoFile);
                return;
            }

            appMain= new AppMain();
            appMain.RunApplication();


        }


        /// <summary>
        /// Collects the start path, OS platform, version and service pack, the log file path and
        /// the Falcon status, saves them if a file name is given, then shows everything in a
        /// message box.
        /// </summary>
        private static void ShowApplicationInfo(string fileName)
        {
            string text = ""; 
            //args: <programmfilename> info <optional Filename>

            //1. Pfade
            text += "Applikationspfad: " + Application.StartupPath + Environment.NewLine;

            text += Environment.NewLine + "Windows-Version: " + Environment.OSVersion.Platform.ToString() + ", " + Environment.OSVersion.Version.Major.ToString() + "." + Environment.OSVersion.Version.Minor.ToString() + ", " + Environment.OSVersion.ServicePack + Environment.NewLine;
        
            
            text += Environment.NewLine + "Pfad zum Logfile : " + Utilities.LogFile.LogFilePath + Environment.NewLine;

            try
            {
                // Constructing the interface doubles as the presence test: any exception is
                // reported as Falcon missing, together with its message.
                FalconInterface.FalconInterfaceStatic fi = new FalconInterface.FalconInterfaceStatic();
                 text += Environment.NewLine + "Falcon ist vorhanden. Version: " + fi.FalconVersion; 

            }
            catch (Exception ex)
            {
                text +=

                Environment.NewLine + "Falcon nicht vorhanden. Message:" + Environment.NewLine +
                ex.Message;
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                try
                {
                    text += Environment.NewLine;
                    // Overwrites an existing file (append is false) and writes UTF-16 text.
                    TextWriter writer = new StreamWriter(fileName, false, System.Text.Encoding.Unicode );
                    writer.Write(text);
                    writer.Close();

                    // Added after the write, so this outcome line appears only in the message box,
                    // not in the file.
                    text += Environment.NewLine + "File \"" + fileName + "\" geschrieben";
                }
                catch (Exception ex)
                {
                    text += Environment.NewLine + "File \"" + fileName + "\" konnte nicht geschrieben werden." + Environment.NewLine;
                    text += "Exception: " + Environment.NewLine;
                    text += ex.Message;
                    
                }
            }


            MessageBox.Show(text, "Falcon Server Info", MessageBoxButtons.OK,MessageBoxIcon.Information);
        
        
        }

        

        private static CommandLineArgs ParseCommandLineArgs(string[] args)
        {
            
            //obelisksserver port logging apmsgs socketmsgs pmsgs falconmgs
            CommandLineArgs clArgs = new CommandLineArgs();
            // Only the program path being present means there are no user arguments, so the info
            // box is shown without a file.
            if (args == null || args.Length < 2)
            {
                clArgs.showInfo = true;
                clArgs.showInfoFile = ""; 
                return clArgs;
            }
            // The keyword is matched case-insensitively with spaces removed, so ShowInfo or a
            // quoted "show info" both match; a third argument names the output file.
            if (args[1].ToLower().Replace(" ", "") == "showinfo")
            {

                clArgs.showInfo = true;
                if (args.Length >= 3)
                {
                    clArgs.showInfoFile = args[2];
                }
                else
                {
                    clArgs.showInfoFile = ""; 
                }
                return clArgs;


            }
            

            try
            {
                // Non-numeric or out-of-range text makes Convert throw and the port becomes -1,
                // e.g. for "abc" or "99999999999".
                clArgs.Port = Convert.ToInt32(args[1]);
            }
            catch (Exception)
            {
                clArgs.Port = -1;
                
            }

            // A missing argument throws IndexOutOfRangeException and any text other than true or
            // false (ignoring case) throws FormatException; both give false, so "1" gives false.
            // The switches below follow the same pattern.
            try
            {
                clArgs.Logging = Convert.ToBoolean(args[2]);
            }
            catch (Exception)
            {
                clArgs.Logging = false;
            }

            try
            {
                clArgs.LogAppMessages = Convert.ToBoolean(args[3]);
            }
            catch (Exception)
            {
                clArgs.LogAppMessages = false;
            }

            try
            {
                clArgs.LogSocketMessages = Convert.ToBoolean(args[4]);
            }
            catch (Exception)
            {
                clArgs.LogSocketMessages = false;
            }

            try
            {
                clArgs.LogProperties = Convert.ToBoolean(args[5]);
            }
            catch (Exception)
            {
                clArgs.LogProperties = false;
            }

            try
            {
                // Arguments after index 6 are ignored.
                clArgs.LogFalconMessages = Convert.ToBoolean(args[6]);
            }
            catch (Exception)
            {
                clArgs.LogFalconMessages = false;
            }

            
            return clArgs;
        
        
        
        }

      

      

      
        
    }
}
