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
      // Logs first, then blocks the calling thread with a modal box until it is closed.
      MessageBox.Show(e.ToString());
    }
  }
}
