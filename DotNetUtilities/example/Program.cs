using System;
using DotNetUtilities.Helpers;

namespace DotNetUtilitiesExample
{
    /// <summary>
    /// Prints the entries of the INI file named first, then turns each KNX address given after it
    /// into its number and back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Aufruf: DotNetUtilitiesExample.exe <ini-file> [physikalische Adresse ...]");
                return 1;
            }

            IniFile ini = new IniFile(args[0]);
            foreach (IniSection section in ini.sections)
            {
                Console.WriteLine("[" + section.sectionName + "]");
                foreach (IniEntry entry in section.entries)
                {
                    Console.WriteLine("  " + entry.name + " = " + entry.value);
                }
            }

            for (int i = 1; i < args.Length; i++)
            {
                ushort adr = EibHelper.AdressStringToUShort(args[i]);
                Console.WriteLine(args[i] + " -> " + HexHelper.UInt32ToHexString(adr, 4) + " -> " + EibHelper.UShortToAdressString(adr));
            }
            return 0;
        }
    }
}
