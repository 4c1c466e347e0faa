/*
 * A log window whose grid shows the newest entry first. Closing it or choosing Hide only makes it
 * invisible, so entries survive until Clear.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LibExtensions;

namespace ObdeVik
{
  public partial class FDebugger : Form
  {
    public FDebugger()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The row index is the row count before the insert, so entries are numbered 0, 1, 2 with the
    /// newest on top. After Clear, numbering restarts at 0.
    /// </summary>
    public void Add(string text, string code, string header, string content)
    {
      var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ");
      DGV.Rows.Insert(0, DGV.Rows.Count, date, text, header, code, content);
    }

    public void ShowLog()
    {
      Visible = true;
    }

    public string GetLog()
    {
      return DGV.ToCSVString(false);
    }

    private void FDebugger_FormClosing(object sender, FormClosingEventArgs e)
    {
      // closing only hides, so that ShowLog can show the window again
      e.Cancel = true;
      Visible = false;
    }

    private void clearToolStripMenuItem_Click(object sender, EventArgs e)
    {
      DGV.Rows.Clear();
    }

    private void hideToolStripMenuItem_Click(object sender, EventArgs e)
    {
      Visible = false;
    }

    private void DGV_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
      DGV.E_CurrentCell_ShowContent(e, false);
    }
  }
}
