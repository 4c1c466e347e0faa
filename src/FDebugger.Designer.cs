namespace ObdeVik
{
  partial class FDebugger
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.Windows.Forms.DataGridViewCellStyle alternatingRowsStyle = new System.Windows.Forms.DataGridViewCellStyle();
      System.Windows.Forms.DataGridViewCellStyle columnHeadersStyle = new System.Windows.Forms.DataGridViewCellStyle();
      System.Windows.Forms.DataGridViewCellStyle indexColumnStyle = new System.Windows.Forms.DataGridViewCellStyle();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FDebugger));
      this.DGV = new System.Windows.Forms.DataGridView();
      this.MenuLeiste = new System.Windows.Forms.MenuStrip();
      this.MenuClear = new System.Windows.Forms.ToolStripMenuItem();
      this.MenuHide = new System.Windows.Forms.ToolStripMenuItem();
      this.colIndex = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.colDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.colText = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.colHeader = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.colCode = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.colContent = new System.Windows.Forms.DataGridViewTextBoxColumn();
      ((System.ComponentModel.ISupportInitialize)(this.DGV)).BeginInit();
      this.MenuLeiste.SuspendLayout();
      this.SuspendLayout();
      // 
      // DGV
      // 
      this.DGV.AllowUserToAddRows = false;
      this.DGV.AllowUserToDeleteRows = false;
      this.DGV.AllowUserToResizeRows = false;
      alternatingRowsStyle.BackColor = System.Drawing.Color.WhiteSmoke;
      this.DGV.AlternatingRowsDefaultCellStyle = alternatingRowsStyle;
      this.DGV.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.DGV.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
      columnHeadersStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
      columnHeadersStyle.BackColor = System.Drawing.Color.SlateGray;
      columnHeadersStyle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      columnHeadersStyle.ForeColor = System.Drawing.Color.White;
      columnHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
      columnHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
      columnHeadersStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
      this.DGV.ColumnHeadersDefaultCellStyle = columnHeadersStyle;
      this.DGV.ColumnHeadersHeight = 20;
      this.DGV.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
      this.DGV.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colIndex,
            this.colDate,
            this.colText,
            this.colHeader,
            this.colCode,
            this.colContent});
      this.DGV.Dock = System.Windows.Forms.DockStyle.Fill;
      this.DGV.EnableHeadersVisualStyles = false;
      this.DGV.Location = new System.Drawing.Point(0, 24);
      this.DGV.Name = "DGV";
      this.DGV.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
      this.DGV.RowHeadersVisible = false;
      this.DGV.RowHeadersWidth = 30;
      this.DGV.ShowEditingIcon = false;
      this.DGV.ShowRowErrors = false;
      this.DGV.Size = new System.Drawing.Size(1008, 298);
      this.DGV.TabIndex = 3;
      this.DGV.Tag = "";
      this.DGV.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.DGV_CellDoubleClick);
      // 
      // MenuLeiste
      // 
      this.MenuLeiste.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuClear,
            this.MenuHide});
      this.MenuLeiste.Location = new System.Drawing.Point(0, 0);
      this.MenuLeiste.Name = "MenuLeiste";
      this.MenuLeiste.Padding = new System.Windows.Forms.Padding(7, 2, 0, 2);
      this.MenuLeiste.Size = new System.Drawing.Size(1008, 24);
      this.MenuLeiste.TabIndex = 6;
      this.MenuLeiste.Text = "menuStrip1";
      // 
      // MenuClear
      // 
      this.MenuClear.Name = "MenuClear";
      this.MenuClear.Size = new System.Drawing.Size(46, 20);
      this.MenuClear.Text = "Clear";
      this.MenuClear.Click += new System.EventHandler(this.clearToolStripMenuItem_Click);
      // 
      // MenuHide
      // 
      this.MenuHide.Name = "MenuHide";
      this.MenuHide.Size = new System.Drawing.Size(44, 20);
      this.MenuHide.Text = "Hide";
      this.MenuHide.Click += new System.EventHandler(this.hideToolStripMenuItem_Click);
      // 
      // colIndex
      // 
      indexColumnStyle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
      this.colIndex.DefaultCellStyle = indexColumnStyle;
      this.colIndex.FillWeight = 5F;
      this.colIndex.HeaderText = "INDEX";
      this.colIndex.Name = "colIndex";
      this.colIndex.ReadOnly = true;
      this.colIndex.ToolTipText = "Index";
      this.colIndex.Width = 50;
      // 
      // colDate
      // 
      this.colDate.FillWeight = 15F;
      this.colDate.HeaderText = "DATE";
      this.colDate.Name = "colDate";
      this.colDate.ToolTipText = "Date";
      this.colDate.Width = 140;
      // 
      // colText
      // 
      this.colText.FillWeight = 30F;
      this.colText.HeaderText = "ENTRY";
      this.colText.Name = "colText";
      this.colText.Width = 300;
      // 
      // colHeader
      // 
      this.colHeader.FillWeight = 15F;
      this.colHeader.HeaderText = "HEADER";
      this.colHeader.Name = "colHeader";
      this.colHeader.Width = 140;
      // 
      // colCode
      // 
      this.colCode.FillWeight = 5F;
      this.colCode.HeaderText = "CODE";
      this.colCode.Name = "colCode";
      this.colCode.Width = 50;
      // 
      // colContent
      // 
      this.colContent.FillWeight = 30F;
      this.colContent.HeaderText = "CONTENT";
      this.colContent.Name = "colContent";
      this.colContent.Width = 300;
      // 
      // FDebugger
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(1008, 322);
      this.ControlBox = false;
      this.Controls.Add(this.DGV);
      this.Controls.Add(this.MenuLeiste);
      this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MainMenuStrip = this.MenuLeiste;
      this.Name = "FDebugger";
      this.Text = "DEBUGGER";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FDebugger_FormClosing);
      ((System.ComponentModel.ISupportInitialize)(this.DGV)).EndInit();
      this.MenuLeiste.ResumeLayout(false);
      this.MenuLeiste.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.DataGridView DGV;
    private System.Windows.Forms.MenuStrip MenuLeiste;
    private System.Windows.Forms.ToolStripMenuItem MenuClear;
    private System.Windows.Forms.ToolStripMenuItem MenuHide;
    private System.Windows.Forms.DataGridViewTextBoxColumn colIndex;
    private System.Windows.Forms.DataGridViewTextBoxColumn colDate;
    private System.Windows.Forms.DataGridViewTextBoxColumn colText;
    private System.Windows.Forms.DataGridViewTextBoxColumn colHeader;
    private System.Windows.Forms.DataGridViewTextBoxColumn colCode;
    private System.Windows.Forms.DataGridViewTextBoxColumn colContent;
  }
}
