/*
 * Measures the extent of a WinForms control collection and centres one control inside a parent or
 * a horizontal span. Each of the four scan methods walks the collection once and keeps the largest
 * width, height, right edge or bottom edge found. Each centring method returns without moving
 * anything on null input or when the child is not smaller than the space. The new Left or Top is
 * counted from zero, not from the parent's own position.
 */
namespace DotNetUtilities.Helpers {
  public class ControlHelper {
    public static int GetMaxWidth(System.Windows.Forms.Control.ControlCollection cc) {
      // Starting at -1 makes an empty collection return -1, while any control, even one of zero
      // size, replaces it.
      int ret = -1;
      foreach(System.Windows.Forms.Control C in cc)
        if(C.Width > ret)
          ret = C.Width;
      return ret;
    }

    public static int GetMaxHeigth(System.Windows.Forms.Control.ControlCollection cc) {
      int ret = -1;
      foreach(System.Windows.Forms.Control C in cc)
        if(C.Height > ret)
          ret = C.Height;
      return ret;
    }

    public static int GetRightMostPosition(System.Windows.Forms.Control.ControlCollection cc) {
      int ret = -1;
      foreach(System.Windows.Forms.Control C in cc)
        if(C.Right > ret)
          ret = C.Right;
      return ret;
    }

    public static int GetHighestBottomPosition(System.Windows.Forms.Control.ControlCollection cc) {
      int ret = -1;
      foreach(System.Windows.Forms.Control C in cc)
        if(C.Bottom > ret)
          ret = C.Bottom;
      return ret;
    }

    /// <summary>
    /// horizontally centers a control in the middle of another, wider, parent control
    /// </summary>
    /// <param name="pc">parent control</param>
    /// <param name="c">control to move</param>
    /// <remarks>parent and child have to have same coordinate usage, e.g. both corainates calculated from top left of form</remarks>
    public static void MiddleControlHorizontal(System.Windows.Forms.Control pc, System.Windows.Forms.Control c) {
      if(pc == null)
        return;
      if(c == null)
        return;
      if(c.Width >= pc.Width)
        return;
      // Both halves use integer division, so a parent 101 wide and a child 40 wide give pm 50 and
      // cm 20, and Left becomes 30.
      int pm = (pc.Width / 2);
      int cm = (c.Width / 2);
      if(pm > cm)
        c.Left = (pm - cm);
    }

    public static void MiddleControlHorizontal(System.Windows.Forms.Control c, int left, int right) {
      if(c == null)
        return;
      // An empty or reversed span leaves the control where it is.
      if(left >= right)
        return;
      // With left 10, right 110 and a child 40 wide, pm is 50 and cm is 20, so Left becomes 10 +
      // 30 = 40; a child wider than the span makes pm <= cm and is not moved.
      int pm = (right - left) / 2;
      int cm = (c.Width / 2);
      if(pm > cm)
        c.Left = left + (pm - cm);
    }

    public static void MiddleControlVertical(System.Windows.Forms.Control pc, System.Windows.Forms.Control c) {
      if(pc == null)
        return;
      if(c == null)
        return;
      if(c.Height >= pc.Height)
        return;
      // Works like the horizontal version, but sets Top from half-heights counted from zero.
      int pM = pc.Height / 2;
      int cM = c.Height / 2;
      if(pM > cM)
        c.Top = (pM - cM);
    }
  }
}
