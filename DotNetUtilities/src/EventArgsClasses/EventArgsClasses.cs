using System;

namespace DotNetUtilities.EventArgsClasses
{
  /// <summary>
  /// Event argument wrappers for one value each; the static FireEvent helpers do nothing when no
  /// handler is attached.
  /// </summary>
  public class MyEventArgsEmpty : EventArgs
  {
    public MyEventArgsEmpty()
    {
    }

    /// <summary>
    /// method for fast event raising
    /// </summary>
    /// <param name="myEvent"></param>
    /// <param name="sender"></param>
    public static void FireEvent(EventHandler<DotNetUtilities.EventArgsClasses.MyEventArgsEmpty> myEvent, object sender)
    {
      // Copying the delegate to the parameter means a handler detached between the check and the
      // call cannot cause a null call.
      if(myEvent != null)
        myEvent(sender, new DotNetUtilities.EventArgsClasses.MyEventArgsEmpty());
    }
  }

  public class MyEventArgsInt : EventArgs
  {
    public int value;

    public MyEventArgsInt(int Value)
    {
      value = Value;
    }

    /// <summary>
    /// method for fast event raising
    /// </summary>
    /// <param name="myEvent"></param>
    /// <param name="sender"></param>
    public static void FireEvent(EventHandler<DotNetUtilities.EventArgsClasses.MyEventArgsInt> myEvent, object sender, int value)
    {
      if(myEvent != null)
        myEvent(sender, new DotNetUtilities.EventArgsClasses.MyEventArgsInt(value));
    }
  }

  public class MyEventArgsByteArray : EventArgs
  {
    /// <summary>
    /// The array is passed by reference, so handlers see and can change the caller's buffer.
    /// </summary>
    public byte[] value;

    public MyEventArgsByteArray(byte[] Value)
    {
      value = Value;
    }

    /// <summary>
    /// method for fast event raising
    /// </summary>
    /// <param name="myEvent"></param>
    /// <param name="sender"></param>
    public static void FireEvent(EventHandler<DotNetUtilities.EventArgsClasses.MyEventArgsByteArray> myEvent, object sender, byte[] value)
    {
      if(myEvent != null)
        myEvent(sender, new DotNetUtilities.EventArgsClasses.MyEventArgsByteArray(value));
    }
  }

  public class MyEventArgsObject : EventArgs
  {
    public object value;

    public MyEventArgsObject(object Value)
    {
      value = Value;
    }

    /// <summary>
    /// method for fast event raising
    /// </summary>
    /// <param name="myEvent"></param>
    /// <param name="sender"></param>
    public static void FireEvent(EventHandler<DotNetUtilities.EventArgsClasses.MyEventArgsObject> myEvent, object sender, object value)
    {
      if (myEvent != null)
        myEvent(sender, new DotNetUtilities.EventArgsClasses.MyEventArgsObject(value));
    }
  }

  public class MyEventArgsString : EventArgs
  {
    /// <summary>
    /// The initializer is overwritten by the constructor, so value can still be null if null is
    /// passed in.
    /// </summary>
    public string value = "";

    public MyEventArgsString(string Value)
    {
      value = Value;
    }

    /// <summary>
    /// method for fast event raising
    /// </summary>
    /// <param name="myEvent"></param>
    /// <param name="sender"></param>
    public static void FireEvent(EventHandler<DotNetUtilities.EventArgsClasses.MyEventArgsString> myEvent, object sender, string value)
    {
      if(myEvent != null)
        myEvent(sender, new DotNetUtilities.EventArgsClasses.MyEventArgsString(value));
    }
  }
}
