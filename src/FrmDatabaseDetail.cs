/*
 * Shows, in one grid, the DataSet that Instance.GetDatabaseDetail builds on a BackgroundWorker
 * from the connection string the constructor stores. Load first lays out the controls, then takes
 * the same path as the refresh button: a fresh worker is created, the button disables itself and
 * the progress bar appears. Progress reports move the bar. Completion hides the bar, then shows
 * the error or binds the result unless the run was cancelled, and re-enables the button. Closing
 * the form asks a running worker to cancel.
 */
namespace U8DBTool
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// 数据库概况：every database of the instance, with its detail and file rows nested under it.
    /// </summary>
    public class FrmDatabaseDetail : Form
    {
        private BackgroundWorker _backgroundWorker;
        private string _cnString = "";
        private IContainer components;
        private Infragistics.Win.UltraWinGrid.UltraGrid gridDatabase;
        private Button btnRefresh;
        private ProgressBar progressBar;

        public FrmDatabaseDetail(string cnString)
        {
            InitializeComponent();
            // Set after InitializeComponent; the worker started from Load reads it first, and Load
            // fires later, when the form is shown.
            this._cnString = cnString;
        }

        private void FrmDatabaseDetail_Load(object sender, EventArgs e)
        {
            // Resize runs once here so the grid and the bar are in their computed places before
            // the first fetch shows the bar.
            FrmDatabaseDetail_Resize(sender, e);
            btnRefresh_Click(sender, e);
        }

        private void FrmDatabaseDetail_Resize(object sender, EventArgs e)
        {
            try
            {
                // The grid's left offset is reused as the right and bottom margin. With the
                // designer's 776x524 client and the grid at (9, 48), width is 776 - 18 = 758 and
                // height is 524 - 48 - 9 = 467. The bar then centres at top 48 + (467 - 28) / 2 =
                // 267 and left 9 + (758 - 564) / 2 = 106.
                gridDatabase.Width = this.ClientSize.Width - gridDatabase.Left * 2;
                gridDatabase.Height = this.ClientSize.Height - gridDatabase.Top - gridDatabase.Left;
                progressBar.Top = gridDatabase.Top + (gridDatabase.Height - progressBar.Height) / 2;
                progressBar.Left = gridDatabase.Left + (gridDatabase.Width - progressBar.Width) / 2;
            }
            catch
            {
            }
        }

        private void FrmDatabaseDetail_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_backgroundWorker != null && _backgroundWorker.IsBusy)
            {
                _backgroundWorker.CancelAsync();
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Each click gets a new worker, so handlers never pile up on one instance. The button
            // stays disabled until completion, so this field holds the running worker that
            // FormClosing cancels.
            this._backgroundWorker = new BackgroundWorker();
            this._backgroundWorker.WorkerReportsProgress = true;
            this._backgroundWorker.WorkerSupportsCancellation = true;
            this._backgroundWorker.DoWork += new DoWorkEventHandler(this.GetDatabaseDetail);
            this._backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.GetDatabaseDetail_ProgressChanged);
            this._backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.GetDatabaseDetail_RunWorkerCompleted);
            btnRefresh.Enabled = false;
            progressBar.Value = 0;
            progressBar.Visible = true;
            this._backgroundWorker.RunWorkerAsync();
        }

        private void GetDatabaseDetail(object sender, DoWorkEventArgs e)
        {
            Instance instance = new Instance(_cnString);
            e.Result = instance.GetDatabaseDetail(this._backgroundWorker, e);
            // The result is stored even on cancellation. RunWorkerCompletedEventArgs.Result throws
            // once Cancel is set, so the completion handler reads it only when the run neither
            // failed nor was cancelled.
            if (this._backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }
        }

        private void GetDatabaseDetail_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Raised on the UI thread because the worker was started from it. A percentage outside
            // the bar's default 0 to 100 range would make this setter throw.
            progressBar.Value = e.ProgressPercentage;
        }

        private void GetDatabaseDetail_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBar.Visible = false;
            // An exception thrown inside GetDatabaseDetail on the worker thread arrives here as
            // e.Error.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else if (!e.Cancelled)
            {
                gridDatabase.DataSource = (DataSet)e.Result;
            }
            btnRefresh.Enabled = true;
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
            this.gridDatabase = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.gridDatabase)).BeginInit();
            this.SuspendLayout();
            // 
            // gridDatabase
            // 
            this.gridDatabase.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
            this.gridDatabase.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.False;
            this.gridDatabase.DisplayLayout.GroupByBox.Hidden = true;
            this.gridDatabase.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
            this.gridDatabase.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
            this.gridDatabase.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.False;
            this.gridDatabase.DisplayLayout.ViewStyleBand = Infragistics.Win.UltraWinGrid.ViewStyleBand.OutlookGroupBy;
            this.gridDatabase.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 134);
            this.gridDatabase.Location = new System.Drawing.Point(9, 48);
            this.gridDatabase.Name = "gridDatabase";
            this.gridDatabase.Size = new System.Drawing.Size(758, 467);
            this.gridDatabase.TabIndex = 2;
            this.gridDatabase.Text = "ultraGrid1";
            // 
            // btnRefresh
            // 
            this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRefresh.Location = new System.Drawing.Point(9, 13);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(65, 23);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "刷新";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // progressBar
            // 
            this.progressBar.ForeColor = System.Drawing.Color.Blue;
            this.progressBar.Location = new System.Drawing.Point(106, 268);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(564, 28);
            this.progressBar.TabIndex = 3;
            this.progressBar.Visible = false;
            // 
            // FrmDatabaseDetail
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(776, 524);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.gridDatabase);
            this.Name = "FrmDatabaseDetail";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "数据库概况";
            this.Load += new System.EventHandler(this.FrmDatabaseDetail_Load);
            this.FormClosing += new FormClosingEventHandler(this.FrmDatabaseDetail_FormClosing);
            this.Resize += new System.EventHandler(this.FrmDatabaseDetail_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.gridDatabase)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
