using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LibExtensions
{
   public static class ExtDataGridView
   {
      // one line per row, the cells in column order joined by ';', optionally after a line of
      // the column header texts
      public static string ToCSVString(this DataGridView _dgv, bool _withHeader)
      {
         StringBuilder sb = new StringBuilder();
         if(_withHeader)
         {
            sb.AppendLine(string.Join(";", _dgv.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)));
         }
         foreach(DataGridViewRow row in _dgv.Rows)
         {
            sb.AppendLine(string.Join(";", row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value))));
         }
         return sb.ToString();
      }
      
      // shows the full text of a data cell in a small dialog; _editable writes the edited text back
      public static void E_CurrentCell_ShowContent(this DataGridView _dgv, DataGridViewCellEventArgs _e, bool _editable)
      {
         if(_e.RowIndex < 0 || _e.ColumnIndex < 0) { return; }
         DataGridViewCell cell = _dgv.Rows[_e.RowIndex].Cells[_e.ColumnIndex];
         using(Form dialog = new Form())
         {
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ScrollBars = ScrollBars.Both;
            box.Dock = DockStyle.Fill;
            box.ReadOnly = !_editable;
            box.Text = Convert.ToString(cell.Value);
            dialog.Text = _dgv.Columns[_e.ColumnIndex].HeaderText;
            dialog.Size = new Size(600, 400);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Controls.Add(box);
            dialog.ShowDialog(_dgv.FindForm());
            if(_editable)
            {
               cell.Value = box.Text;
            }
         }
      }
   }
}
