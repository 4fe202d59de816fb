namespace MileVia.UtilDebugTracer
{
    partial class DebugTracerForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DebugTracerForm));
            this.m_menu = new System.Windows.Forms.MenuStrip();
            this.bringToViewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.transparentToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.holdToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.m_listBox = new System.Windows.Forms.ListBox();
            this.m_statusStrip = new System.Windows.Forms.StatusStrip();
            this.m_StatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.m_menu.SuspendLayout();
            this.m_statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_menu
            // 
            this.m_menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.bringToViewToolStripMenuItem,
            this.transparentToolStripMenuItem,
            this.clearToolStripMenuItem,
            this.holdToolStripMenuItem});
            this.m_menu.Location = new System.Drawing.Point(0, 0);
            this.m_menu.Name = "m_menu";
            this.m_menu.Size = new System.Drawing.Size(378, 24);
            this.m_menu.TabIndex = 0;
            this.m_menu.Text = "menuStrip1";
            // 
            // bringToViewToolStripMenuItem
            // 
            this.bringToViewToolStripMenuItem.Name = "bringToViewToolStripMenuItem";
            this.bringToViewToolStripMenuItem.Size = new System.Drawing.Size(77, 20);
            this.bringToViewToolStripMenuItem.Text = "BringToView";
            this.bringToViewToolStripMenuItem.Click += new System.EventHandler(this.bringToViewToolStripMenuItem_Click);
            // 
            // transparentToolStripMenuItem
            // 
            this.transparentToolStripMenuItem.Name = "transparentToolStripMenuItem";
            this.transparentToolStripMenuItem.Size = new System.Drawing.Size(78, 20);
            this.transparentToolStripMenuItem.Text = "Transparent";
            this.transparentToolStripMenuItem.Click += new System.EventHandler(this.transparentToolStripMenuItem_Click);
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.clearToolStripMenuItem.Text = "Clear";
            this.clearToolStripMenuItem.Click += new System.EventHandler(this.clearToolStripMenuItem_Click);
            // 
            // holdToolStripMenuItem
            // 
            this.holdToolStripMenuItem.Name = "holdToolStripMenuItem";
            this.holdToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.holdToolStripMenuItem.Text = "Hold";
            this.holdToolStripMenuItem.Click += new System.EventHandler(this.holdToolStripMenuItem_Click);
            // 
            // m_listBox
            // 
            this.m_listBox.BackColor = System.Drawing.SystemColors.Window;
            this.m_listBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.m_listBox.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.m_listBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_listBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_listBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.m_listBox.FormattingEnabled = true;
            this.m_listBox.Location = new System.Drawing.Point(0, 24);
            this.m_listBox.Name = "m_listBox";
            this.m_listBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.m_listBox.Size = new System.Drawing.Size(378, 223);
            this.m_listBox.TabIndex = 1;
            // 
            // m_statusStrip
            // 
            this.m_statusStrip.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_StatusLabel});
            this.m_statusStrip.Location = new System.Drawing.Point(0, 251);
            this.m_statusStrip.Name = "m_statusStrip";
            this.m_statusStrip.Size = new System.Drawing.Size(378, 22);
            this.m_statusStrip.TabIndex = 2;
            this.m_statusStrip.Text = "m_statusStrip";
            // 
            // m_StatusLabel
            // 
            this.m_StatusLabel.Name = "m_StatusLabel";
            this.m_StatusLabel.Size = new System.Drawing.Size(43, 17);
            this.m_StatusLabel.Text = "Started";
            // 
            // DebugTracerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(378, 273);
            this.Controls.Add(this.m_listBox);
            this.Controls.Add(this.m_statusStrip);
            this.Controls.Add(this.m_menu);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.m_menu;
            this.Name = "DebugTracerForm";
            this.Text = "DebugTracerForm - Debug Window";
            this.Shown += new System.EventHandler(this.DebugTracerForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DebugTracerForm_FormClosing);
            this.m_menu.ResumeLayout(false);
            this.m_menu.PerformLayout();
            this.m_statusStrip.ResumeLayout(false);
            this.m_statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.MenuStrip m_menu;
        private System.Windows.Forms.ToolStripMenuItem clearToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem holdToolStripMenuItem;
        private System.Windows.Forms.ListBox m_listBox;
        private System.Windows.Forms.StatusStrip m_statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel m_StatusLabel;
        private System.Windows.Forms.ToolStripMenuItem bringToViewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem transparentToolStripMenuItem;
    }
}
