/*
 * Loads a text ini file into named sections of name/value entries and answers typed lookups.
 * ReadFile reads line by line, trims each line, cuts comments through StringHelper, and uses
 * StringHelper.IsSection and IsEntry to route each line either to a new current section or into
 * that section's entries. Section and entry names are matched case-insensitively after trimming.
 * The typed SearchByNameAndSection overloads first set a fallback value, then return false if the
 * section, the entry or the conversion fails. sections stays null until ReadFile runs, so lookups
 * need an IniFile built from a file.
 */
using System;
using System.Collections.Generic;

namespace DotNetUtilities.Helpers {
  /// <summary>
  /// single ini entry (name/value)
  /// </summary>
  public class IniEntry {
    public string name = "";
    public string value = "";

    public IniEntry() {
    }

    public IniEntry(string Name, string Value)
      : this() {
      name = Name;
      value = Value;
    }
  }

  /// <summary>
  /// section of an ini file with a name and several entries
  /// </summary>
  public class IniSection {
    /// <summary>
    /// Entries keep file order, and AddEntry keeps names unique within a section, ignoring case and
    /// surrounding spaces.
    /// </summary>
    public List<IniEntry> entries;

    public string sectionName = "";

    public IniSection() {
      entries = new List<IniEntry>();
    }

    public IniSection(string Name)
      : this() {
      sectionName = Name;
    }

    /// <summary>
    /// find an entry in an ini file by the entry name
    /// </summary>
    /// <param name="name"></param>
    /// <returns>found ini entry (or null if not found)</returns>
    public IniEntry FindEntryByName(string name) {
      if(entries == null)
        return null;
      for(int i = 0;i < entries.Count;i++)
      {
        // Both sides are trimmed and lowercased, so a stored " Port " matches "port"; the first
        // match is returned.
        if(entries[i].name.Trim().ToLower() == name.Trim().ToLower())
        {
          return entries[i];
        }
      }
      return null;
    }

    public void AddEntry(string[] data) {
      // Input that is not exactly one name and one value is dropped without an error.
      if(data == null || data.Length != 2)
        return;
      // A repeated name in the same section, ignoring case, throws with a message that names the
      // entry and the section.
      if(this.FindEntryByName(data[0]) != null)
      {
        throw(new Exception(
                            "Eintrag \"" +
                            data[0] +
                            "\" im Bereich [" +
                            sectionName +
                            "] ist mehrfach vorhanden"
                            )
                            );
      }

      entries.Add(new IniEntry(data[0],data[1]));
    }
  }


  /// <summary>
  /// a complete ini file with several sections
  /// </summary>
  public class IniFile {
    public List<IniSection> sections;

    public string fileNameAndPath = "";

    public IniFile() {
    }

    public IniFile(string nameAndPath)
      : this() {
      // The file is read inside the constructor, so a missing file, a duplicate entry or an entry
      // before any header throws from here.
      ReadFile(nameAndPath);
    }

    /// <summary>
    /// find an ini section by its name and create section if not found
    /// </summary>
    /// <param name="name"></param>
    /// <returns>found or created ini section</returns>
    private IniSection GetSectionOrCreateNew(string name) {
      int i;

      // A header that appears again, ignoring case and spaces, reuses the existing section, so
      // later entries join it, and a name repeated across the two blocks throws.
      for(i = 0;i < sections.Count;i++) {
        if(sections[i].sectionName.Trim().ToLower() == name.Trim().ToLower()) {
          return sections[i];
        }
      }
      IniSection S = new IniSection(name);
      sections.Add(S);
      return S;
    }

    /// <summary>
    /// read ini file from hard disk
    /// </summary>
    /// <param name="nameAndPath">file name to read from</param>
    protected void ReadFile(string nameAndPath) {
      System.IO.TextReader tr;

      if(!System.IO.File.Exists(nameAndPath))
      {
        throw(new System.IO.FileNotFoundException(
          "Ini-File " + System.IO.Path.GetFileName(nameAndPath) + " existiert nicht"));
      }

      // The section list is replaced before reading, so a repeated call discards earlier content.
      sections = new List<IniSection>();
      fileNameAndPath = nameAndPath;
      using(tr = new System.IO.StreamReader(nameAndPath))
      {
        bool loop = false;
        string line = "";
        string section = "";
        string[] data = null;
        IniSection curSec = null;

        // loop is never set, so the only way out is the null returned by ReadLine at end of file.
        while(!loop)
        {
          line = tr.ReadLine();
          if(line == null)
            break;
          line = line.Trim();

          //enferne kommentare, falls vorhanden
          StringHelper.ClearAllAfterSemicolon(ref line);
          // Lines that are empty after comment removal are skipped.
          if(!String.IsNullOrEmpty(line))
          {
            section = StringHelper.IsSection(line);

            //überschrift gefunden
            if(section != null)
              curSec = this.GetSectionOrCreateNew(section);

            else
            {
              // Lines that are neither a section header nor an entry are ignored.
              data = StringHelper.IsEntry(line);

              //Eintragszeile gefunden
              if(data != null)
              {
                // An entry line before any section header throws.
                if(curSec == null)
                  throw(new Exception("Eintrag ohne Bereichsüberschrift ([]) im Ini-File "
                    + System.IO.Path.GetFileName(nameAndPath)));

                if(data != null)
                {
                  // Both name and value are trimmed before they are stored.
                  for(int i = 0;i < data.Length;i++)
                    data[i] = data[i].Trim();
                }

                curSec.AddEntry(data);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// find an ini section by its name
    /// </summary>
    /// <param name="name"></param>
    /// <returns>found ini section (or null if not found)</returns>
    public IniSection GetSection(string name) {
      for(int i = 0;i < sections.Count;i++)
      {
        if(sections[i].sectionName.Trim().ToLower() == name.Trim().ToLower())
        {
          return sections[i];
        }
      }
      return null;
    }

    public bool SearchByNameAndSection(string Section, string Name, ref string Value) {
      // Value is cleared first, so a false result always leaves an empty string.
      Value = "";
      IniSection IS = GetSection(Section);
      if(IS == null)
        return false;
      IniEntry IE = IS.FindEntryByName(Name);
      if(IE == null)
        return false;
      Value = IE.value;
      return true;
    }

    public bool SearchByNameAndSection(string Section, string Name, ref int Value) {
      // -1 is also a valid stored number, so only the return value tells success from failure.
      Value = -1;
      IniSection IS = GetSection(Section);
      if(IS == null)
        return false;
      IniEntry IE = IS.FindEntryByName(Name);
      if(IE == null)
        return false;
      try
      {
        // Any "x" in the value, as in "0x10", routes it to the hex parser; the unsigned result is
        // cast to int unchecked, so values above int.MaxValue turn negative.
        if(IE.value.ToLower().Contains("x")) 
          Value = (int)HexHelper.StringToUInt32(IE.value);
        else
          Value = Convert.ToInt32(IE.value);
      }
      catch(Exception)
      {
        return false;
      }
      return true;
    }

    public bool SearchByNameAndSection(string Section, string Name, ref float Value) {
      // NaN marks failure, since no successful conversion yields it here unless the file holds it.
      Value = float.NaN;
      IniSection IS = GetSection(Section);
      if(IS == null)
        return false;
      IniEntry IE = IS.FindEntryByName(Name);
      if(IE == null)
        return false;
      try
      {
        // Convert.ToSingle follows the current culture, so the accepted decimal separator depends
        // on the machine's settings.
        Value = Convert.ToSingle(IE.value); 
      }
      catch(Exception)
      {
        return false;
      }
      return true;
    }

    public bool SearchByNameAndSection(string Section, string Name, ref ulong Value) {
      // 0 is also a valid stored value, so callers must check the return value.
      Value = 0;
      IniSection IS = GetSection(Section);
      if(IS == null)
        return false;
      IniEntry IE = IS.FindEntryByName(Name);
      if(IE == null)
        return false;
      try
      {
        // As in the int overload, any "x" selects hex parsing; otherwise Convert.ToUInt64 rejects
        // negative numbers and returns false.
        if(IE.value.ToLower().Contains("x"))
          Value = HexHelper.StringToUInt64(IE.value);
        else
          Value = Convert.ToUInt64(IE.value);
      }
      catch(Exception)
      {
        return false;
      }
      return true;
    }
  }
}
