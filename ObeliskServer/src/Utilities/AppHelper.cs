/*
 * Finds, and when needed creates, a per-user folder for application data. On Windows versions with
 * a major version above 5, it returns Application.UserAppDataPath unchanged. Otherwise it appends
 * the assembly's company and title to the ApplicationData folder and creates that directory,
 * returning "" if creation throws.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace ObeliskServer.Utilities
{
    public class AppHelper
    {
        /// <summary>
        /// The early return skips both the Path.Combine steps and the directory check. On the older
        /// path, an empty company or title leaves the path unchanged when combined, so a missing
        /// attribute simply drops that folder level.
        /// </summary>
        public static string GetUserAppDataPath()
        {
            string strPath;
            // Vista oder Win7?
            if (Environment.OSVersion.Version.Major > 5)
            {
                // Vista oder Win7 -> Benutzerdaten
                return Application.UserAppDataPath;
            }
            else
            {
                // Ansonsten Anwendungsdaten
                strPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            // Entsprechende Ordner anhängen:
            // Bei Vista und Win7 ist es: Firma -> Anwendungsname -> Version -> Display
            // bei Windows XP, Server anhängen ....
            strPath = Path.Combine(strPath, GetAssemblyCompany());
            strPath = Path.Combine(strPath, GetAssemblyTitle());

            // Verzeichnis vorhanden? -> ggf. erstellen
            try
            {
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
            }
            catch (Exception)
            {
                // Callers get "" rather than an exception when the directory cannot be checked or
                // created.
                return "";
            }

            return strPath;
        }

        /// <summary>
        /// Reads the first AssemblyCompanyAttribute of the assembly that contains this class;
        /// returns "" when there is none.
        /// </summary>
        public static string GetAssemblyCompany()
        {
            object[] attribArray;

            //Ermitteln von AssemblyCompanyAttribute
            attribArray = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
            if (attribArray != null && attribArray.Length > 0)
            {
                AssemblyCompanyAttribute aca = attribArray[0] as AssemblyCompanyAttribute;
                if (aca != null)
                {
                    return aca.Company;
                }
            }
            return "";
        }

        /// <summary>
        /// Same lookup as GetAssemblyCompany, but for AssemblyTitleAttribute, again returning ""
        /// when it is absent.
        /// </summary>
        public static string GetAssemblyTitle()
        {
            //Ermitteln von AssemblyTitleAttribute
            object[] attribArray = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            if (attribArray != null && attribArray.Length > 0)
            {
                AssemblyTitleAttribute ata = attribArray[0] as AssemblyTitleAttribute;
                if (ata != null)
                {
                    return ata.Title;
                }
            }
            return "";
        }
    }
}
