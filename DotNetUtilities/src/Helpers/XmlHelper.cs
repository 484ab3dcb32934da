using System;
using System.Xml;

namespace DotNetUtilities.Helpers
{
  /// <summary>
  /// Static class to handle string to array conversions
  /// </summary>
  public static class XmlHelper
  {
    // uInt
    public static uint[] StringIntListToUIntArray(string s,int expectedCount)
    {
      char[] delimiterChars = { ';' };

      // Empty entries are dropped, so "1;;2" counts as two values and a trailing ';' is allowed.
      string[] strArr = s.Split(delimiterChars,StringSplitOptions.RemoveEmptyEntries);
      // The count must match exactly; a wrong count throws before any value is converted.
      if(strArr.Length != expectedCount)
        throw new Exception("Vertex Position Count is wrong");

      uint[] retArr = new uint[expectedCount];
      for(int i = 0; i < strArr.Length; i++)
      {
        // Convert throws on non-numeric or out-of-range text, e.g. "-1" for uint.
        retArr[i] = Convert.ToUInt32(strArr[i]);
      }
      return retArr;
    }

    public static int[] StringIntListToIntArray(string s,int expectedCount)
    {
      char[] delimiterChars = { ';' };

      string[] strArr = s.Split(delimiterChars,StringSplitOptions.RemoveEmptyEntries);
      if(strArr.Length != expectedCount)
        throw new Exception("Vertex Position Count is wrong");

      int[] retArr = new int[expectedCount];
      for(int i = 0; i < strArr.Length; i++)
      {
        retArr[i] = Convert.ToInt32(strArr[i]);
      }
      return retArr;
    }

    public static ushort[] StringIntListToUShortArray(string s,int expectedCount)
    {
      char[] delimiterChars = { ';' };

      string[] strArr = s.Split(delimiterChars,StringSplitOptions.RemoveEmptyEntries);
      if(strArr.Length != expectedCount)
        throw new Exception("Vertex Position Count is wrong");

      ushort[] retArr = new ushort[expectedCount];
      for(int i = 0; i < strArr.Length; i++)
      {
        retArr[i] = Convert.ToUInt16(strArr[i]);
      }
      return retArr;
    }
  }


  /// <summary>
  /// Thin wrapper over XmlReader; every read method throws if Create was not called first.
  /// </summary>
  public class jjXmlReader
  {
    public XmlReader reader;

    public jjXmlReader()
    {
    }

    public static jjXmlReader Create(string pathAndName, XmlReaderSettings settings)
    {
      jjXmlReader ret = new jjXmlReader();
      ret.reader = XmlReader.Create(pathAndName,settings);
      return ret;
    }

    public static jjXmlReader Create(string pathAndName)
    {
      jjXmlReader ret = new jjXmlReader();
      ret.reader = XmlReader.Create(pathAndName);
      return ret;
    }

    /// <summary>
    /// closes read stream 
    /// </summary>
    public void Close()
    {
      if(reader != null)
        reader.Close();
    }

    public void ReadToNextStartElement()
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      // Checks the current node before reading on, so a reader already on a start element stays
      // there.
      do
      {
        if(reader.IsStartElement())
          return;
      } while(reader.Read());
      throw(new Exception("No further start element found"));
    }

    /// <summary>
    /// Reads forward until the next not empty element is found, so the "closing" element after the value can be read!
    /// </summary>
    public void ReadToNextNotEmptyElement()
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      while(true)
      {
        if(!reader.Read())
          throw(new Exception("No further start element found"));

        // Skips empty elements and nameless nodes such as text, so the reader stops on a named
        // start or end element.
        if(!(reader.IsEmptyElement || String.IsNullOrEmpty(reader.Name)))
          return;
      }
    }

    /// <summary>
    /// Reads to next element (may return empty element!!!)
    /// </summary>
    public void GoToNextElement()
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      if(!reader.Read())
        throw(new Exception("No further start element found"));
    }

    public void ReadToStartElement(string name)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      do
      {
        // Name comparison is case-sensitive, as in XML.
        if(reader.Name == name && reader.IsStartElement())
          return;
      } while(reader.Read());
      throw(new Exception("No start element \"" + name + "\" found"));
    }

    /// <summary>
    /// reads a named attribute as string from current element
    /// </summary>
    /// <param name="name">name of attribute</param> 
    public string ReadAttributeAsString(string name)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      // GetAttribute returns null for a missing name on a node that has other attributes; only a
      // node without attributes throws.
      if(!reader.HasAttributes)
        throw(new Exception("Actual node has no attributes"));

      return reader.GetAttribute(name);
    }


    /// <summary>
    /// reads a named attribute as int from current element
    /// </summary>
    /// <param name="name">name of attribute</param> 
    public int ReadAttributeAsInt(string name)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      if(!reader.HasAttributes)
        throw(new Exception("Actual node has no attributes"));

      // Convert.ToInt32 of a null attribute yields 0 rather than throwing.
      return Convert.ToInt32(reader.GetAttribute(name));
    }


    public string ReadElementAsString(string name)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      do
      {
        if(reader.Name == name && reader.NodeType == XmlNodeType.Element)
          return reader.ReadElementContentAsString();
      } while(reader.Read());
      throw(new Exception("No element \"" + name + "\" found"));
    }

    public void ReadElement(string name,out string value)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      do
      {
        if(reader.Name == name && reader.NodeType == XmlNodeType.Element)
        {
          value = reader.ReadElementContentAsString();
          return;
        }
      } while(reader.Read());
      throw(new Exception("No element \"" + name + "\" found"));
    }

    public bool ReadElementAsBool(string name)
    {
      string s = ReadElementAsString(name);
      // Convert.ToBoolean accepts only "True" or "False" in any case; XML "1" or "0" throw.
      return Convert.ToBoolean(s);
    }

    public void ReadElement(string name,out bool value)
    {
      string s = ReadElementAsString(name);
      value = Convert.ToBoolean(s);
    }

    public Int32 ReadElementAsInt32(string name)
    {
      string s = ReadElementAsString(name);
      return Convert.ToInt32(s);
    }

    public void ReadElement(string name,out int value)
    {
      string s = ReadElementAsString(name);
      value = Convert.ToInt32(s);
    }


    /// <summary>
    /// Checks, if current node is an End node
    /// </summary>
    /// <returns>node is end element</returns>
    public bool IsEndElement()
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      return (reader.NodeType == XmlNodeType.EndElement);
    }

    /// <summary>
    /// Checks, if current node is an End node with given name
    /// </summary>
    /// <returns>node is end element with given name</returns>
    public bool IsEndElement(string name)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      return (IsEndElement() && reader.Name == name);
    }

    /// <summary>
    /// Checks, if current node is a Start node
    /// </summary>
    /// <returns>node is a start element</returns>
    public bool IsStartElement()
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      return (reader.NodeType == XmlNodeType.Element);
    }

    /// <summary>
    /// Checks, if current node is a Start node with given name
    /// </summary>
    /// <returns>node is start with given name</returns>
    public bool IsStartElement(string name)
    {
      if(reader == null)
        throw(new Exception("Xml Reader is not open"));

      return (IsStartElement() && reader.Name == name);
    }
  }
}
