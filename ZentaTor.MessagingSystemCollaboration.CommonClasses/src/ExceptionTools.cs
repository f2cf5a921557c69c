using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses
{
  public static class ExceptionTools
  {
    public static void HandleException(Exception e)
    {
      System.Diagnostics.Trace.TraceError(e.ToString());
      // Logs first, then, where there is a display, blocks the calling thread with a modal box
      // until it is closed.
      ShowMessage(e.ToString(), "");
    }

    /// <summary>
    /// Shows a message box only where there is a display: MessageBox throws on a Linux machine
    /// without an X display (DISPLAY unset), which would end the process from a worker thread.
    /// </summary>
    public static void ShowMessage(string text, string caption)
    {
      if (Environment.OSVersion.Platform != PlatformID.Unix || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        MessageBox.Show(text, caption);
    }
  }
}
