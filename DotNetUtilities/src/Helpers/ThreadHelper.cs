using System;
using System.Windows.Forms;

namespace DotNetUtilities.Helpers
{
  public class ThreadHelper
  {
    /// <summary>
    /// Busy-waits on the calling thread while pumping the message loop, so the UI stays responsive;
    /// handlers may re-enter during the wait. Zero or negative ms returns at once.
    /// </summary>
    public static void SleepWithEvents(int ms)
    {
      long ticks = ms * TimeSpan.TicksPerMillisecond;  // calculate ticks depending on the milliseconds that bo wait

      long start = DateTime.Now.Ticks;       // get curent ticks count

      while (DateTime.Now.Ticks < start + ticks)  // loop until the actual ticks count is greater than the start tickts + the ticks that must be counted
        Application.DoEvents();     // handle pending events
    }
  }
}
