using System;
using System.Drawing;

namespace DotNetUtilities.Helpers
{
  public class RtbHelper
  {
    /// <summary>
    /// appends a line of Text with linefeed on black on a RichTextBox
    /// </summary>
    /// <param name="rtb">RichTextBox control</param>
    /// <param name="autoscroll">automatically scroll to end of box</param>
    /// <param name="text">text to append</param>
    public static void AppendTextLineToControl(System.Windows.Forms.RichTextBox rtb, bool autoscroll, string text)
    {
      AppendTextToControl(rtb, autoscroll, text + Environment.NewLine, Color.Black, FontStyle.Regular);

    }

    /// <summary>
    /// appends a line of Text with lineFeed with a specified color on a RichTextBox
    /// </summary>
    /// <param name="rtb">RichTextBox control</param>
    /// <param name="autoscroll">automatically scroll to end of box</param>
    /// <param name="text">text to append</param>
    public static void AppendTextLineToControl(System.Windows.Forms.RichTextBox rtb, bool autoscroll, string text, Color color)
    {
      AppendTextToControl(rtb, autoscroll, text + Environment.NewLine, color, FontStyle.Regular);
    }

    /// <summary>
    /// appends a line of Text with lineFeed with a specified color and style on a RichTextBox
    /// </summary>
    /// <param name="rtb">RichTextBox control</param>
    /// <param name="autoscroll">automatically scroll to end of box</param>
    /// <param name="text">text to append</param>
    public static void AppendTextLineToControl(System.Windows.Forms.RichTextBox rtb, bool autoscroll, string text, FontStyle fontStyle)
    {
      AppendTextToControl(rtb, autoscroll, text + Environment.NewLine, Color.Black, fontStyle);
    }

    /// <summary>
    /// appends a line of Text with lineFeed with a specified color and style on a RichTextBox
    /// </summary>
    /// <param name="rtb">RichTextBox control</param>
    /// <param name="autoscroll">automatically scroll to end of box</param>
    /// <param name="text">text to append</param>
    public static void AppendTextLineToControl(System.Windows.Forms.RichTextBox rtb, bool autoscroll, string text, Color color, FontStyle fontStyle)
    {
      AppendTextToControl(rtb, autoscroll, text + Environment.NewLine, color, fontStyle);
    }

    /// <summary>
    /// appends text with a specified color and style on a RichTextBox
    /// </summary>
    /// <param name="rtb">RichTextBox control</param>
    /// <param name="autoscroll">automatically scroll to end of box</param>
    /// <param name="text">text to append</param>
    public static void AppendTextToControl(System.Windows.Forms.RichTextBox rtb, bool autoscroll, string text, Color color, FontStyle fontStyle)
    {
      // Remembers where the new text starts so only the appended part is coloured and styled.
      int st = rtb.Text.Length;
      rtb.AppendText(text);
      rtb.Select(st, text.Length);
      rtb.SelectionColor = color;
      // Uses the font at the selection and changes only its style; the previous SelectionFont
      // object is not disposed.
      Font f = new Font(rtb.SelectionFont, fontStyle);
      rtb.SelectionFont = f;
      if(autoscroll)
        RtbHelper.ScrollToEnd(rtb);
    }

    public static void ScrollToEnd(System.Windows.Forms.RichTextBox rtb)
    {
      // Clearing the selection first and then placing the caret at the end makes ScrollToCaret
      // show the last line.
      rtb.Select(0, 0);
      rtb.SelectionStart = rtb.Text.Length;
      rtb.ScrollToCaret();
    }
  }
}
