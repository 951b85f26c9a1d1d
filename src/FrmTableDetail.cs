/*
 * Lists the instance's databases in a drop-down, then fetches one of two DataTables for the chosen
 * database on a BackgroundWorker: Database.GetTables for the first tab or Database.GetU8Tables for
 * the second. Both buttons go through RunWorker. It copies the chosen name into _dbName, disables
 * the inputs, selects the matching tab and starts a fresh worker. The shared completion handler
 * hides the bar, routes the table to a grid by its TableName and re-enables the inputs. The
 * database list is filled synchronously on Load, and closing the form asks a running worker to
 * cancel.
 */
namespace U8DBTool
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// 表统计：the chosen database's table statistics and its business objects.
    /// </summary>
    public class FrmTableDetail : Form
    {
        private BackgroundWorker _backgroundWorker;
        private string _cnString = "";
        /// <summary>
        /// Written on the UI thread in RunWorker before the worker starts. The worker methods read
        /// this copy rather than cmbDB because they run off the UI thread.
        /// </summary>
        private string _dbName = "";
        private IContainer components;
        private Label lblDB;
        private ComboBox cmbDB;
        private Infragistics.Win.UltraWinTabControl.UltraTabControl tab;
        private Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage ultraTabSharedControlsPage1;
        private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tabTables;
        private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tabObjects;
        private Infragistics.Win.UltraWinGrid.UltraGrid gridTables;
        private Infragistics.Win.UltraWinGrid.UltraGrid gridObjects;
        private System.Windows.Forms.Panel panelButtons;
        private Button btnTables;
        private Button btnObjects;
        private ProgressBar progressBar;

        public FrmTableDetail(string cnString)
        {
            InitializeComponent();
            this._cnString = cnString;
        }

        /// <summary>
        /// Disabling the combo and both buttons while a worker runs keeps a second run from
        /// starting and _dbName from changing mid-run.
        /// </summary>
        private void EnableControl(bool enable)
        {
            cmbDB.Enabled = enable;
            btnTables.Enabled = enable;
            btnObjects.Enabled = enable;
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
                // Selecting the first entry fills cmbDB.Text, so a button works without the user
                // choosing a database. With no rows this assignment throws
                // ArgumentOutOfRangeException, which the catch shows as a message.
                cmbDB.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void FrmTableDetail_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_backgroundWorker != null && _backgroundWorker.IsBusy)
            {
                _backgroundWorker.CancelAsync();
            }
        }

        private void FrmTableDetail_Load(object sender, EventArgs e)
        {
            FrmTableDetail_Resize(sender, e);
            // Only the list is loaded here; no statistics are fetched until a button is pressed.
            FillDatabaseList();
        }

        private void FrmTableDetail_Resize(object sender, EventArgs e)
        {
            try
            {
                // The tab fills the space left of the button panel. With the 776x524 client, the
                // tab at (9, 48) and a 144-wide panel, the tab becomes 623x476 and the panel's
                // left 632. The bar's bottom edge sits at the tab's middle: top 48 + 238 - 28 =
                // 258, and left 9 + (623 - 564) / 2 = 38.
                tab.Width = this.ClientSize.Width - tab.Left - panelButtons.Width;
                tab.Height = this.ClientSize.Height - tab.Top;
                panelButtons.Left = this.ClientSize.Width - panelButtons.Width;
                progressBar.Top = tab.Top + tab.Height / 2 - progressBar.Height;
                progressBar.Left = tab.Left + (tab.Width - progressBar.Width) / 2;
            }
            catch
            {
            }
        }

        private void btnTables_Click(object sender, EventArgs e)
        {
            // Tab 0 is tabTables and tab 1 is tabObjects, following the order passed to
            // Tabs.AddRange.
            RunWorker(new DoWorkEventHandler(this.GetTables), 0);
        }

        private void btnObjects_Click(object sender, EventArgs e)
        {
            RunWorker(new DoWorkEventHandler(this.GetU8Tables), 1);
        }

        /// <summary>
        /// Runs one statistics call on a worker for the chosen database, its tab shown.
        /// </summary>
        private void RunWorker(DoWorkEventHandler work, int tabIndex)
        {
            // An empty selection returns before anything changes: no worker is created and the
            // controls stay enabled.
            if (cmbDB.Text.Trim() == "") return;
            this._dbName = cmbDB.Text.Trim();
            this._backgroundWorker = new BackgroundWorker();
            this._backgroundWorker.WorkerReportsProgress = true;
            this._backgroundWorker.WorkerSupportsCancellation = true;
            this._backgroundWorker.DoWork += work;
            this._backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.Worker_ProgressChanged);
            this._backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Worker_RunWorkerCompleted);
            EnableControl(false);
            progressBar.Value = 0;
            progressBar.Visible = true;
            // The tab is switched before the run starts. The result still reaches its grid by
            // TableName, not by the selected tab.
            tab.SelectedTab = tab.Tabs[tabIndex];
            this._backgroundWorker.RunWorkerAsync();
        }

        private void GetTables(object sender, DoWorkEventArgs e)
        {
            Database database = new Database(_dbName, _cnString);
            e.Result = database.GetTables(this._backgroundWorker, e);
            if (this._backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void GetU8Tables(object sender, DoWorkEventArgs e)
        {
            Database database = new Database(_dbName, _cnString);
            e.Result = database.GetU8Tables(this._backgroundWorker, e);
            if (this._backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBar.Visible = false;
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else if (!e.Cancelled)
            {
                // GetU8Tables names its table ObjectDetail; GetTables names its own DatabaseDetail.
                DataTable result = (DataTable)e.Result;
                (result.TableName == "ObjectDetail" ? gridObjects : gridTables).DataSource = result;
            }
            // The controls come back on after an error, a cancellation or a successful bind alike.
            // Any TableName other than ObjectDetail lands in gridTables.
            EnableControl(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The order of Tabs.AddRange sets the tab indexes that the two button handlers pass to
        /// RunWorker.
        /// </summary>
        private void InitializeComponent()
        {
            Infragistics.Win.UltraWinTabControl.UltraTab ultraTab1 = new Infragistics.Win.UltraWinTabControl.UltraTab();
            Infragistics.Win.UltraWinTabControl.UltraTab ultraTab2 = new Infragistics.Win.UltraWinTabControl.UltraTab();
            this.tabTables = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
            this.gridTables = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.tabObjects = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
            this.gridObjects = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblDB = new System.Windows.Forms.Label();
            this.cmbDB = new System.Windows.Forms.ComboBox();
            this.tab = new Infragistics.Win.UltraWinTabControl.UltraTabControl();
            this.ultraTabSharedControlsPage1 = new Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage();
            this.panelButtons = new System.Windows.Forms.Panel();
            this.btnTables = new System.Windows.Forms.Button();
            this.btnObjects = new System.Windows.Forms.Button();
            this.tabTables.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridTables)).BeginInit();
            this.tabObjects.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridObjects)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tab)).BeginInit();
            this.tab.SuspendLayout();
            this.panelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabTables
            // 
            this.tabTables.Controls.Add(this.gridTables);
            this.tabTables.Location = new System.Drawing.Point(2, 24);
            this.tabTables.Name = "tabTables";
            this.tabTables.Size = new System.Drawing.Size(613, 448);
            // 
            // gridTables
            // 
            this.gridTables.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
            this.gridTables.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.False;
            this.gridTables.DisplayLayout.GroupByBox.Hidden = true;
            this.gridTables.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
            this.gridTables.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
            this.gridTables.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.False;
            this.gridTables.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridTables.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 134);
            this.gridTables.Location = new System.Drawing.Point(0, 0);
            this.gridTables.Name = "gridTables";
            this.gridTables.Size = new System.Drawing.Size(613, 448);
            this.gridTables.TabIndex = 9;
            this.gridTables.Text = "ultraGrid1";
            // 
            // tabObjects
            // 
            this.tabObjects.Controls.Add(this.gridObjects);
            this.tabObjects.Location = new System.Drawing.Point(-10000, -10000);
            this.tabObjects.Name = "tabObjects";
            this.tabObjects.Size = new System.Drawing.Size(613, 448);
            // 
            // gridObjects
            // 
            this.gridObjects.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
            this.gridObjects.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.False;
            this.gridObjects.DisplayLayout.GroupByBox.Hidden = true;
            this.gridObjects.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
            this.gridObjects.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
            this.gridObjects.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.False;
            this.gridObjects.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridObjects.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 134);
            this.gridObjects.Location = new System.Drawing.Point(0, 0);
            this.gridObjects.Name = "gridObjects";
            this.gridObjects.Size = new System.Drawing.Size(613, 448);
            this.gridObjects.TabIndex = 10;
            this.gridObjects.Text = "ultraGrid2";
            // 
            // progressBar
            // 
            this.progressBar.ForeColor = System.Drawing.Color.Blue;
            this.progressBar.Location = new System.Drawing.Point(36, 252);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(564, 28);
            this.progressBar.TabIndex = 14;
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
            // 
            // tab
            // 
            this.tab.Controls.Add(this.ultraTabSharedControlsPage1);
            this.tab.Controls.Add(this.tabTables);
            this.tab.Controls.Add(this.tabObjects);
            this.tab.Location = new System.Drawing.Point(9, 48);
            this.tab.Name = "tab";
            this.tab.SharedControlsPage = this.ultraTabSharedControlsPage1;
            this.tab.Size = new System.Drawing.Size(617, 474);
            this.tab.TabIndex = 11;
            ultraTab1.TabPage = this.tabTables;
            ultraTab1.Text = "表统计";
            ultraTab2.TabPage = this.tabObjects;
            ultraTab2.Text = "业务对象";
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
            this.panelButtons.Controls.Add(this.btnObjects);
            this.panelButtons.Controls.Add(this.btnTables);
            this.panelButtons.Location = new System.Drawing.Point(632, 72);
            this.panelButtons.Name = "panelButtons";
            this.panelButtons.Size = new System.Drawing.Size(144, 407);
            this.panelButtons.TabIndex = 12;
            // 
            // btnTables
            // 
            this.btnTables.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnTables.Location = new System.Drawing.Point(20, 0);
            this.btnTables.Name = "btnTables";
            this.btnTables.Size = new System.Drawing.Size(97, 23);
            this.btnTables.TabIndex = 11;
            this.btnTables.Text = "表统计";
            this.btnTables.UseVisualStyleBackColor = true;
            this.btnTables.Click += new System.EventHandler(this.btnTables_Click);
            // 
            // btnObjects
            // 
            this.btnObjects.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnObjects.Location = new System.Drawing.Point(20, 43);
            this.btnObjects.Name = "btnObjects";
            this.btnObjects.Size = new System.Drawing.Size(97, 23);
            this.btnObjects.TabIndex = 12;
            this.btnObjects.Text = "业务对象";
            this.btnObjects.UseVisualStyleBackColor = true;
            this.btnObjects.Click += new System.EventHandler(this.btnObjects_Click);
            // 
            // FrmTableDetail
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(776, 524);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.panelButtons);
            this.Controls.Add(this.tab);
            this.Controls.Add(this.lblDB);
            this.Controls.Add(this.cmbDB);
            this.Name = "FrmTableDetail";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "表统计";
            this.Load += new System.EventHandler(this.FrmTableDetail_Load);
            this.FormClosing += new FormClosingEventHandler(this.FrmTableDetail_FormClosing);
            this.Resize += new System.EventHandler(this.FrmTableDetail_Resize);
            this.tabTables.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridTables)).EndInit();
            this.tabObjects.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridObjects)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tab)).EndInit();
            this.tab.ResumeLayout(false);
            this.panelButtons.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
