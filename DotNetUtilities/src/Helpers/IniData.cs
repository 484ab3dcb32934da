using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.IO.Ports;

namespace DotNetUtilities.Helpers {
  /// <summary>
  /// Base for settings types: T is meant to be the derived class itself so the serializer sees its
  /// fields.
  /// </summary>
  public class IniData<T> where T : new() {
    /// <summary>
    /// Serialize to xml file
    /// </summary>
    /// <param name="pathAndName">filename</param>
    public void Serialize(string pathAndName) {
      XmlSerializer serializer = new XmlSerializer(typeof(T));
      // Serializes this with the serializer for T, so this must be an instance of T.
      using(StreamWriter file = new StreamWriter(pathAndName)) {
        serializer.Serialize(file, this);
      }
    }

    /// <summary>
    /// Deserialize from Xml file
    /// </summary>
    /// <param name="pathAndName">filename</param>
    /// <returns>initial object</returns>
    public static T Deserialize(string pathAndName) {
      FileStream file = null;
      T result = default(T);
      try {
        XmlSerializer serializer = new XmlSerializer(typeof(T));
        file = new FileStream(pathAndName, FileMode.Open);
        result = (T)serializer.Deserialize(file);
      } catch(Exception) {
        // if anything fails, create a default object, so the window can be shown
        result = default(T) != null ? default(T) : new T();
      } finally {
        if(file != null)
          file.Close();
      }
      return (result);
    }
  }
}
