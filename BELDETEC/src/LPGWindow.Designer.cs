namespace _BELDETEC
{
    partial class LPGWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LPGWindow));
            this.mMenuStrip = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.quitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.meterUnitsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mMetricMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imperialToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showLPGSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fullscreenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.releaseNotesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForNewVersionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mDockPanel = new System.Windows.Forms.Panel();
            this.mSetStartAutoCloseVacuumToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mBtClose = new _lanbeTo.CloseButton2();
            this.mMenuStrip.SuspendLayout();
            this.mDockPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // mMenuStrip
            // 
            this.mMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.settingsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.mMenuStrip.Location = new System.Drawing.Point(0, 0);
            this.mMenuStrip.Name = "mMenuStrip";
            this.mMenuStrip.Size = new System.Drawing.Size(1008, 24);
            this.mMenuStrip.TabIndex = 1;
            this.mMenuStrip.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.quitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // quitToolStripMenuItem
            // 
            this.quitToolStripMenuItem.Name = "quitToolStripMenuItem";
            this.quitToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.F4 | System.Windows.Forms.Keys.Alt)));
            this.quitToolStripMenuItem.Size = new System.Drawing.Size(134, 22);
            this.quitToolStripMenuItem.Text = "Exit";
            this.quitToolStripMenuItem.Click += new System.EventHandler(this.quitToolStripMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.meterUnitsToolStripMenuItem,
            this.showLPGSettingsToolStripMenuItem,
            this.fullscreenToolStripMenuItem,
            this.mSetStartAutoCloseVacuumToolStripMenuItem});
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(61, 20);
            this.settingsToolStripMenuItem.Text = "Settings";
            // 
            // meterUnitsToolStripMenuItem
            // 
            this.meterUnitsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mMetricMenuItem,
            this.imperialToolStripMenuItem});
            this.meterUnitsToolStripMenuItem.Name = "meterUnitsToolStripMenuItem";
            this.meterUnitsToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
            this.meterUnitsToolStripMenuItem.Text = "Meter units";
            // 
            // mMetricMenuItem
            // 
            this.mMetricMenuItem.Checked = true;
            this.mMetricMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mMetricMenuItem.Name = "mMetricMenuItem";
            this.mMetricMenuItem.Size = new System.Drawing.Size(117, 22);
            this.mMetricMenuItem.Text = "Metric";
            this.mMetricMenuItem.Click += new System.EventHandler(this.metricToolStripMenuItem_Click);
            // 
            // imperialToolStripMenuItem
            // 
            this.imperialToolStripMenuItem.Name = "imperialToolStripMenuItem";
            this.imperialToolStripMenuItem.Size = new System.Drawing.Size(117, 22);
            this.imperialToolStripMenuItem.Text = "Imperial";
            this.imperialToolStripMenuItem.Click += new System.EventHandler(this.imperialToolStripMenuItem_Click);
            // 
            // showLPGSettingsToolStripMenuItem
            // 
            this.showLPGSettingsToolStripMenuItem.Checked = true;
            this.showLPGSettingsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showLPGSettingsToolStripMenuItem.Name = "showLPGSettingsToolStripMenuItem";
            this.showLPGSettingsToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F8;
            this.showLPGSettingsToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
            this.showLPGSettingsToolStripMenuItem.Text = "Show LPG settings";
            this.showLPGSettingsToolStripMenuItem.Click += new System.EventHandler(this.showLPGSettingsToolStripMenuItem_Click);
            // 
            // fullscreenToolStripMenuItem
            // 
            this.fullscreenToolStripMenuItem.Name = "fullscreenToolStripMenuItem";
            this.fullscreenToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F11;
            this.fullscreenToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
            this.fullscreenToolStripMenuItem.Text = "Fullscreen";
            this.fullscreenToolStripMenuItem.Click += new System.EventHandler(this.OnFullscreenMenuItemClick);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem,
            this.releaseNotesToolStripMenuItem,
            this.checkForNewVersionToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(194, 22);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // releaseNotesToolStripMenuItem
            // 
            this.releaseNotesToolStripMenuItem.Name = "releaseNotesToolStripMenuItem";
            this.releaseNotesToolStripMenuItem.Size = new System.Drawing.Size(194, 22);
            this.releaseNotesToolStripMenuItem.Text = "Release Notes";
            this.releaseNotesToolStripMenuItem.Click += new System.EventHandler(this.releaseNotesToolStripMenuItem_Click);
            // 
            // checkForNewVersionToolStripMenuItem
            // 
            this.checkForNewVersionToolStripMenuItem.Name = "checkForNewVersionToolStripMenuItem";
            this.checkForNewVersionToolStripMenuItem.Size = new System.Drawing.Size(194, 22);
            this.checkForNewVersionToolStripMenuItem.Text = "Check for New Version";
            this.checkForNewVersionToolStripMenuItem.Click += new System.EventHandler(this.checkForNewVersionToolStripMenuItem_Click);
            // 
            // mDockPanel
            // 
            this.mDockPanel.Controls.Add(this.mBtClose);
            this.mDockPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mDockPanel.Location = new System.Drawing.Point(0, 24);
            this.mDockPanel.Name = "mDockPanel";
            this.mDockPanel.Size = new System.Drawing.Size(1008, 538);
            this.mDockPanel.TabIndex = 2;
            // 
            // mSetStartAutoCloseVacuumToolStripMenuItem
            // 
            this.mSetStartAutoCloseVacuumToolStripMenuItem.Name = "mSetStartAutoCloseVacuumToolStripMenuItem";
            this.mSetStartAutoCloseVacuumToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
            this.mSetStartAutoCloseVacuumToolStripMenuItem.Text = "Set manifold vacuum limit";
            this.mSetStartAutoCloseVacuumToolStripMenuItem.Click += new System.EventHandler(this.mSetStartAutoCloseVacuumToolStripMenuItem_Click);
            // 
            // mBtClose
            // 
            this.mBtClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mBtClose.BackColor = System.Drawing.Color.Black;
            this.mBtClose.ForeColor = System.Drawing.Color.White;
            this.mBtClose.Location = new System.Drawing.Point(965, 3);
            this.mBtClose.Name = "mBtClose";
            this.mBtClose.ShowWhenMouseOver = true;
            this.mBtClose.Size = new System.Drawing.Size(40, 40);
            this.mBtClose.TabIndex = 0;
            this.mBtClose.Click += new System.EventHandler(this.mBtClose_Click);
            // 
            // LPGWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(1008, 562);
            this.Controls.Add(this.mDockPanel);
            this.Controls.Add(this.mMenuStrip);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MainMenuStrip = this.mMenuStrip;
            this.MinimumSize = new System.Drawing.Size(780, 580);
            this.Name = "LPGWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "123\\LPG";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.LocationChanged += new System.EventHandler(this.LPGWindow_LocationChanged);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDownEvent);
            this.mMenuStrip.ResumeLayout(false);
            this.mMenuStrip.PerformLayout();
            this.mDockPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip mMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem meterUnitsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mMetricMenuItem;
        private System.Windows.Forms.ToolStripMenuItem imperialToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showLPGSettingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fullscreenToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem quitToolStripMenuItem;
        private System.Windows.Forms.Panel mDockPanel;
        private System.Windows.Forms.ToolStripMenuItem releaseNotesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem checkForNewVersionToolStripMenuItem;
        private _lanbeTo.CloseButton2 mBtClose;
        private System.Windows.Forms.ToolStripMenuItem mSetStartAutoCloseVacuumToolStripMenuItem;
    }
}
