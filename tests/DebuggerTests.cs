/*
 * Checks a session's log and its log window: entries come back newest first, each row starting
 * with a running index and a time, closing the window only hides it, and the window's menu clears
 * the log and hides it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ObdeVik;
using Xunit;

namespace ObdeVik.Tests
{
   public class DebuggerTests
   {
      [Fact]
      public void LogRowsStandNewestOnTopAndTheWindowOnlyHides()
      {
         using(Form form = new Form())
         {
            // Reading Handle forces the form's window to be created before the form is handed to
            // the session.
            IntPtr handle = form.Handle;
            TestTls tls = new TestTls(form);
            tls.Log("first");
            tls.Log("second");
            string[] rows = tls.GetLog().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, rows.Length);
            // The second entry gets index 1 and stands first; the pattern accepts only digits,
            // dashes, spaces, colons and dots for the time.
            Assert.Matches("^1;[-0-9 :.]+;second;", rows[0]);
            Assert.Matches("^0;[-0-9 :.]+;first;", rows[1]);
            
            tls.ShowLog();
            FDebugger log = Application.OpenForms.OfType<FDebugger>().Last();
            Assert.True(log.Visible);
            Assert.NotNull(log.Icon);
            log.Close();
            // Close is expected to hide the window, not dispose it, so the next ShowLog shows this
            // same instance and its menu.
            Assert.False(log.Visible);
            Assert.False(log.IsDisposed);
            
            tls.ShowLog();
            MenuStrip menu = (MenuStrip)log.Controls["MenuLeiste"];
            menu.Items["MenuClear"].PerformClick();
            Assert.Equal("", tls.GetLog());
            menu.Items["MenuHide"].PerformClick();
            Assert.False(log.Visible);
         }
      }
   }
}
