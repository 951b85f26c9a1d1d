/*
 * Lets the user pick a database on the connected server, shows its properties in a read-only grid,
 * and runs log shrinking or reindexing off the UI thread. Loading the form lays out the controls
 * and then fills the database list, and the selection change loads the properties. Each
 * maintenance button stores the chosen name in _dbName, creates a fresh BackgroundWorker, disables
 * the buttons and shows the marquee bar on the second tab. Both operations share one completion
 * handler, which reports the result, reloads the grid and re-enables the controls.
 */
namespace U8DBTool
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Windows.Forms;

    public class FrmMaintenance : Form
    {
        /// <summary>
        /// Holds the most recently started worker; the work methods read its CancellationPending
        /// and the closing handler cancels it.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        private string _cnString = "";
        /// <summary>
        /// Written on the UI thread before RunWorkerAsync and read by the worker thread, so it must
        /// stay fixed while work runs; disabling cmbDB and the buttons keeps it from changing.
        /// </summary>
        private string _dbName = "";
        private IContainer components;
        private Label lblDB;
        private ComboBox cmbDB;
        private Infragistics.Win.UltraWinTabControl.UltraTabControl tab;
        private Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage ultraTabSharedControlsPage1;
        private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tabProperty;
        private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tabPageEdit;
        private Infragistics.Win.UltraWinGrid.UltraGrid gridProperty;
        private System.Windows.Forms.Panel panelButtons;
        private Button btnRepair;
        private Button btnCheckDB;
        private Button btnMove;
        private CheckBox chkAuto;
        private Button btnReindex;
        private Button btnShrinkDatabase;
        private ProgressBar progressBar;

        public FrmMaintenance(string cnString)
        {
            InitializeComponent();
            this._cnString = cnString;
        }

        private void cmbDB_SelectedIndexChanged(object sender, EventArgs e)
        {
            string dbName = cmbDB.Text.Trim();
            // An empty selection happens while the list is empty or being refilled; querying then
            // would have no database to name.
            if (dbName == "") return;
            Cursor = Cursors.WaitCursor;
            // Disabled during the query so no other selection or maintenance starts; finally
            // re-enables them even when the query throws.
            EnableControl(false);
            try
            {
                Instance instance = new Instance(_cnString);
                gridProperty.DataSource = instance.GetDBProperty(dbName);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                Cursor = Cursors.Default;
                EnableControl(true);
            }
        }

        private void EnableControl(bool enable)
        {
            cmbDB.Enabled = enable;
            foreach (System.Windows.Forms.Control control in panelButtons.Controls)
            {
                // Matches the exact type name, so only buttons are toggled; chkAuto, a CheckBox,
                // keeps its state.
                if (control.GetType().Name == "Button")
                {
                    control.Enabled = enable;
                }
            }
        }

        private void FillDatabaseList()
        {
            try
            {
                cmbDB.Items.Clear();
                Instance instance = new Instance(_cnString);
                DataTable dataTable = instance.GetAllDatabase();
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    cmbDB.Items.Add(dataTable.Rows[i][0].ToString().Trim());
                }
                // Raises SelectedIndexChanged, which loads the first database's properties; with
                // no rows this throws ArgumentOutOfRangeException, shown by the catch below.
                cmbDB.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void FrmMaintenance_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_backgroundWorker != null && _backgroundWorker.IsBusy)
            {
                // Only sets CancellationPending; the running database call is not interrupted, and
                // the work methods check the flag after it returns.
                _backgroundWorker.CancelAsync();
            }
        }

        private void FrmMaintenance_Load(object sender, EventArgs e)
        {
            // Layout runs before the list is filled so the first query shows in a correctly sized
            // grid.
            FrmMaintenance_Resize(sender, e);
            FillDatabaseList();
        }

        private void FrmMaintenance_Resize(object sender, EventArgs e)
        {
            try
            {
                // Layout is computed from the client area, which leaves out the title bar and
                // borders, so the tab bottom stays inside the window.
                tab.Width = this.ClientSize.Width - tab.Left - panelButtons.Width;
                tab.Height = this.ClientSize.Height - tab.Top;
                panelButtons.Left = this.ClientSize.Width - panelButtons.Width;
                // With the designer client size 776x524, tab at (9,48) and panel width 144: tab is
                // 623x476, panel left is 632, bar top is 476/2-28=210 and bar left is
                // 9+(623-564)/2=38.
                progressBar.Top = tab.Height / 2 - progressBar.Height;
                progressBar.Left = tab.Left + (tab.Width - progressBar.Width) / 2;
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
			Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance5 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance6 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance7 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance8 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance9 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance10 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance11 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance12 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinTabControl.UltraTab ultraTab1 = new Infragistics.Win.UltraWinTabControl.UltraTab();
            Infragistics.Win.UltraWinTabControl.UltraTab ultraTab2 = new Infragistics.Win.UltraWinTabControl.UltraTab();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMaintenance));
            this.tabProperty = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
            this.gridProperty = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.tabPageEdit = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblDB = new System.Windows.Forms.Label();
            this.cmbDB = new System.Windows.Forms.ComboBox();
            this.tab = new Infragistics.Win.UltraWinTabControl.UltraTabControl();
            this.ultraTabSharedControlsPage1 = new Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.btnRepair = new System.Windows.Forms.Button();
            this.btnCheckDB = new System.Windows.Forms.Button();
            this.btnMove = new System.Windows.Forms.Button();
            this.chkAuto = new System.Windows.Forms.CheckBox();
            this.btnReindex = new System.Windows.Forms.Button();
            this.btnShrinkDatabase = new System.Windows.Forms.Button();
            this.tabProperty.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridProperty)).BeginInit();
            this.tabPageEdit.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tab)).BeginInit();
            this.tab.SuspendLayout();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabProperty
            // 
            this.tabProperty.Controls.Add(this.gridProperty);
            this.tabProperty.Location = new System.Drawing.Point(2, 24);
            this.tabProperty.Name = "tabProperty";
            this.tabProperty.Size = new System.Drawing.Size(613, 448);
            // 
            // gridProperty
            // 
            appearance1.BackColor = System.Drawing.SystemColors.Window;
            appearance1.BorderColor = System.Drawing.SystemColors.InactiveCaption;
            this.gridProperty.DisplayLayout.Appearance = appearance1;
            this.gridProperty.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
            this.gridProperty.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.False;
            appearance2.BackColor = System.Drawing.SystemColors.ActiveBorder;
            appearance2.BackColor2 = System.Drawing.SystemColors.ControlDark;
            appearance2.BackGradientStyle = Infragistics.Win.GradientStyle.Vertical;
            appearance2.BorderColor = System.Drawing.SystemColors.Window;
            this.gridProperty.DisplayLayout.GroupByBox.Appearance = appearance2;
            appearance3.ForeColor = System.Drawing.SystemColors.GrayText;
            this.gridProperty.DisplayLayout.GroupByBox.BandLabelAppearance = appearance3;
            this.gridProperty.DisplayLayout.GroupByBox.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
            this.gridProperty.DisplayLayout.GroupByBox.Hidden = true;
            appearance4.BackColor = System.Drawing.SystemColors.ControlLightLight;
            appearance4.BackColor2 = System.Drawing.SystemColors.Control;
            appearance4.BackGradientStyle = Infragistics.Win.GradientStyle.Horizontal;
            appearance4.ForeColor = System.Drawing.SystemColors.GrayText;
            this.gridProperty.DisplayLayout.GroupByBox.PromptAppearance = appearance4;
            this.gridProperty.DisplayLayout.MaxColScrollRegions = 1;
            this.gridProperty.DisplayLayout.MaxRowScrollRegions = 1;
            appearance5.BackColor = System.Drawing.SystemColors.Window;
            appearance5.ForeColor = System.Drawing.SystemColors.ControlText;
            this.gridProperty.DisplayLayout.Override.ActiveCellAppearance = appearance5;
            appearance6.BackColor = System.Drawing.SystemColors.Highlight;
            appearance6.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.gridProperty.DisplayLayout.Override.ActiveRowAppearance = appearance6;
            this.gridProperty.DisplayLayout.Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.False;
            this.gridProperty.DisplayLayout.Override.AllowRowSummaries = Infragistics.Win.UltraWinGrid.AllowRowSummaries.False;
            this.gridProperty.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
            this.gridProperty.DisplayLayout.Override.BorderStyleCell = Infragistics.Win.UIElementBorderStyle.Dotted;
            this.gridProperty.DisplayLayout.Override.BorderStyleRow = Infragistics.Win.UIElementBorderStyle.Dotted;
            appearance7.BackColor = System.Drawing.SystemColors.Window;
            this.gridProperty.DisplayLayout.Override.CardAreaAppearance = appearance7;
            appearance8.BorderColor = System.Drawing.Color.Silver;
            appearance8.TextTrimming = Infragistics.Win.TextTrimming.EllipsisCharacter;
            this.gridProperty.DisplayLayout.Override.CellAppearance = appearance8;
            this.gridProperty.DisplayLayout.Override.CellClickAction = Infragistics.Win.UltraWinGrid.CellClickAction.EditAndSelectText;
            this.gridProperty.DisplayLayout.Override.CellPadding = 0;
            this.gridProperty.DisplayLayout.Override.FixedRowSortOrder = Infragistics.Win.UltraWinGrid.FixedRowSortOrder.Sorted;
            appearance9.BackColor = System.Drawing.SystemColors.Control;
            appearance9.BackColor2 = System.Drawing.SystemColors.ControlDark;
            appearance9.BackGradientAlignment = Infragistics.Win.GradientAlignment.Element;
            appearance9.BackGradientStyle = Infragistics.Win.GradientStyle.Horizontal;
            appearance9.BorderColor = System.Drawing.SystemColors.Window;
            this.gridProperty.DisplayLayout.Override.GroupByRowAppearance = appearance9;
            appearance10.TextHAlign = Infragistics.Win.HAlign.Left;
            this.gridProperty.DisplayLayout.Override.HeaderAppearance = appearance10;
            this.gridProperty.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
			this.gridProperty.DisplayLayout.Override.HeaderStyle = Infragistics.Win.HeaderStyle.WindowsXPCommand;
            appearance11.BackColor = System.Drawing.SystemColors.Window;
            appearance11.BorderColor = System.Drawing.Color.Silver;
            this.gridProperty.DisplayLayout.Override.RowAppearance = appearance11;
            this.gridProperty.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.False;
            appearance12.BackColor = System.Drawing.SystemColors.ControlLight;
            this.gridProperty.DisplayLayout.Override.TemplateAddRowAppearance = appearance12;
            this.gridProperty.DisplayLayout.ScrollBounds = Infragistics.Win.UltraWinGrid.ScrollBounds.ScrollToFill;
            this.gridProperty.DisplayLayout.ScrollStyle = Infragistics.Win.UltraWinGrid.ScrollStyle.Immediate;
            this.gridProperty.DisplayLayout.ViewStyleBand = Infragistics.Win.UltraWinGrid.ViewStyleBand.OutlookGroupBy;
            this.gridProperty.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridProperty.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 134);
            this.gridProperty.Location = new System.Drawing.Point(0, 0);
            this.gridProperty.Name = "gridProperty";
            this.gridProperty.Size = new System.Drawing.Size(613, 448);
            this.gridProperty.TabIndex = 9;
            this.gridProperty.Text = "ultraGrid1";
            // 
            // tabPageEdit
            // 
            this.tabPageEdit.Controls.Add(this.progressBar);
            this.tabPageEdit.Location = new System.Drawing.Point(-10000, -10000);
            this.tabPageEdit.Name = "tabPageEdit";
            this.tabPageEdit.Size = new System.Drawing.Size(613, 448);
            // 
            // progressBar
            // 
            this.progressBar.ForeColor = System.Drawing.Color.Blue;
            this.progressBar.Location = new System.Drawing.Point(27, 156);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(564, 28);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 14;
            this.progressBar.Value = 35;
            this.progressBar.Visible = false;
            // 
            // lblDB
            // 
            this.lblDB.AutoSize = true;
            this.lblDB.Location = new System.Drawing.Point(9, 18);
            this.lblDB.Name = "lblDB";
            this.lblDB.Size = new System.Drawing.Size(41, 12);
            this.lblDB.TabIndex = 3;
            this.lblDB.Text = "数据库";
            // 
            // cmbDB
            // 
            this.cmbDB.BackColor = System.Drawing.SystemColors.Menu;
            this.cmbDB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDB.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbDB.FormattingEnabled = true;
            this.cmbDB.Location = new System.Drawing.Point(63, 15);
            this.cmbDB.Name = "cmbDB";
            this.cmbDB.Size = new System.Drawing.Size(198, 20);
            this.cmbDB.TabIndex = 2;
            this.cmbDB.SelectedIndexChanged += new System.EventHandler(this.cmbDB_SelectedIndexChanged);
            // 
            // tab
            // 
            this.tab.Controls.Add(this.ultraTabSharedControlsPage1);
            this.tab.Controls.Add(this.tabProperty);
            this.tab.Controls.Add(this.tabPageEdit);
            this.tab.Location = new System.Drawing.Point(9, 48);
            this.tab.Name = "tab";
            this.tab.SharedControlsPage = this.ultraTabSharedControlsPage1;
            this.tab.Size = new System.Drawing.Size(617, 474);
            this.tab.TabIndex = 11;
            ultraTab1.TabPage = this.tabProperty;
            ultraTab1.Text = "属性";
            ultraTab2.TabPage = this.tabPageEdit;
            ultraTab2.Text = "编辑";
            this.tab.Tabs.AddRange(new Infragistics.Win.UltraWinTabControl.UltraTab[] {
            ultraTab1,
            ultraTab2});
            this.tab.ViewStyle = Infragistics.Win.UltraWinTabControl.ViewStyle.Standard;
            // 
            // ultraTabSharedControlsPage1
            // 
            this.ultraTabSharedControlsPage1.Location = new System.Drawing.Point(-10000, -10000);
            this.ultraTabSharedControlsPage1.Name = "ultraTabSharedControlsPage1";
            this.ultraTabSharedControlsPage1.Size = new System.Drawing.Size(613, 448);
            // 
            // panelButtons
            // 
            this.panelButtons.Controls.Add(this.btnRepair);
            this.panelButtons.Controls.Add(this.btnCheckDB);
            this.panelButtons.Controls.Add(this.btnMove);
            this.panelButtons.Controls.Add(this.chkAuto);
            this.panelButtons.Controls.Add(this.btnReindex);
            this.panelButtons.Controls.Add(this.btnShrinkDatabase);
            this.panelButtons.Location = new System.Drawing.Point(632, 72);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(144, 407);
            this.panelButtons.TabIndex = 12;
            // 
            // btnRepair
            // 
            this.btnRepair.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRepair.Location = new System.Drawing.Point(20, 196);
            this.btnRepair.Name = "btnRepair";
            this.btnRepair.Size = new System.Drawing.Size(97, 23);
            this.btnRepair.TabIndex = 16;
            this.btnRepair.Text = "修复";
            this.btnRepair.UseVisualStyleBackColor = true;
            this.btnRepair.Visible = false;
            // 
            // btnCheckDB
            // 
            this.btnCheckDB.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnCheckDB.Location = new System.Drawing.Point(20, 156);
            this.btnCheckDB.Name = "btnCheckDB";
            this.btnCheckDB.Size = new System.Drawing.Size(97, 23);
            this.btnCheckDB.TabIndex = 15;
            this.btnCheckDB.Text = "检查一致性";
            this.btnCheckDB.UseVisualStyleBackColor = true;
            this.btnCheckDB.Visible = false;
            // 
            // btnMove
            // 
            this.btnMove.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnMove.Location = new System.Drawing.Point(20, 114);
            this.btnMove.Name = "btnMove";
            this.btnMove.Size = new System.Drawing.Size(97, 23);
            this.btnMove.TabIndex = 14;
            this.btnMove.Text = "移动位置";
            this.btnMove.UseVisualStyleBackColor = true;
            this.btnMove.Visible = false;
            // 
            // chkAuto
            // 
            this.chkAuto.AutoSize = true;
            this.chkAuto.Location = new System.Drawing.Point(69, 72);
            this.chkAuto.Name = "chkAuto";
            this.chkAuto.Size = new System.Drawing.Size(48, 16);
            this.chkAuto.TabIndex = 13;
            this.chkAuto.Text = "自动";
            this.chkAuto.UseVisualStyleBackColor = true;
            this.chkAuto.Visible = false;
            // 
            // btnReindex
            // 
            this.btnReindex.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnReindex.Location = new System.Drawing.Point(20, 43);
            this.btnReindex.Name = "btnReindex";
            this.btnReindex.Size = new System.Drawing.Size(97, 23);
            this.btnReindex.TabIndex = 12;
            this.btnReindex.Text = "重建索引统计";
            this.btnReindex.UseVisualStyleBackColor = true;
            this.btnReindex.Click += new System.EventHandler(this.btnReindex_Click);
            // 
            // btnShrinkDatabase
            // 
            this.btnShrinkDatabase.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnShrinkDatabase.Location = new System.Drawing.Point(20, 0);
            this.btnShrinkDatabase.Name = "btnShrinkDatabase";
            this.btnShrinkDatabase.Size = new System.Drawing.Size(97, 23);
            this.btnShrinkDatabase.TabIndex = 11;
            this.btnShrinkDatabase.Text = "收缩日志";
            this.btnShrinkDatabase.UseVisualStyleBackColor = true;
            this.btnShrinkDatabase.Click += new System.EventHandler(this.btnShrinkDatabase_Click);
            // 
            // FrmMaintenance
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(776, 524);
            this.Controls.Add(this.panelButtons);
            this.Controls.Add(this.tab);
            this.Controls.Add(this.lblDB);
            this.Controls.Add(this.cmbDB);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmMaintenance";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "数据库维护";
            this.Load += new System.EventHandler(this.FrmMaintenance_Load);
            this.FormClosing += new FormClosingEventHandler(this.FrmMaintenance_FormClosing);
            this.Resize += new System.EventHandler(this.FrmMaintenance_Resize);
            this.tabProperty.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridProperty)).EndInit();
            this.tabPageEdit.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.tab)).EndInit();
            this.tab.ResumeLayout(false);
            this.panelButtons.ResumeLayout(false);
            this.panelButtons.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnShrinkDatabase_Click(object sender, EventArgs e)
        {
            if (cmbDB.Text.Trim() == "") return;
            this._dbName = cmbDB.Text.Trim();
            // A new worker per click keeps handlers from piling up on a reused instance.
            this._backgroundWorker = new BackgroundWorker();
            this._backgroundWorker.WorkerSupportsCancellation = true;
            this._backgroundWorker.DoWork += new DoWorkEventHandler(this.Shrinkdatabase);
            this._backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Shrinkdatabase_RunWorkerCompleted);
            EnableControl(false);
            progressBar.Visible = true;
            // Tabs[1] is the edit page holding the progress bar, so the bar becomes visible.
            tab.SelectedTab = tab.Tabs[1];
            this._backgroundWorker.RunWorkerAsync();
        }

        private void Shrinkdatabase(object sender, DoWorkEventArgs e)
        {
            // Doubling single quotes keeps the name inside the N'...' literal; a name a'b becomes
            // N'a''b'.
            string sql = "DBCC shrinkdatabase(N'" + _dbName.Replace("'", "''") + "',  TRUNCATEONLY )";
            Database database = new Database(_dbName, _cnString);
            // Runs on the worker thread; an exception here reaches the completion handler as
            // e.Error.
            database.ExecuteSql(sql);
            if (this._backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void ReIndex(object sender, DoWorkEventArgs e)
        {
            Database database = new Database(_dbName, _cnString);
            database.ReIndex();
            if (this._backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Shared by shrink and reindex and run on the UI thread; a cancelled run shows no message
        /// and stays on the edit tab, but still re-enables the controls.
        /// </summary>
        private void Shrinkdatabase_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBar.Visible = false;
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else if (!e.Cancelled)
            {
                MessageBox.Show("执行成功", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // Reuses the selection handler to reload properties for the still-selected
                // database; the args are unused.
                cmbDB_SelectedIndexChanged(sender, e);
                tab.SelectedTab = tab.Tabs[0];
            }
            EnableControl(true);
        }

        private void btnReindex_Click(object sender, EventArgs e)
        {
            // Same setup as btnShrinkDatabase_Click except that ReIndex does the work.
            if (cmbDB.Text.Trim() == "") return;
            this._dbName = cmbDB.Text.Trim();
            this._backgroundWorker = new BackgroundWorker();
            this._backgroundWorker.WorkerSupportsCancellation = true;
            this._backgroundWorker.DoWork += new DoWorkEventHandler(this.ReIndex);
            this._backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Shrinkdatabase_RunWorkerCompleted);
            EnableControl(false);
            progressBar.Visible = true;
            tab.SelectedTab = tab.Tabs[1];
            this._backgroundWorker.RunWorkerAsync();
        }
    }
}
