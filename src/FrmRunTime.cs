/*
 * Shows two tabs of run-time information for the connection string the form is built with. One tab
 * lists blocked processes, and the other lists all processes. Each refresh creates a new Instance
 * with that string and binds its results to a grid. The block refresh also appends each blocking
 * row's SQL text to a text box and, if a path is set, to a file. Two timers call the same handlers
 * as the buttons, and a row chosen in the process grid loads that process's last SQL.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.IO;
namespace U8DBTool
{
	/// <summary>
	/// FrmRunTime 的摘要说明。
	/// </summary>
	public class FrmRunTime : System.Windows.Forms.Form
	{
		/// <summary>
		/// The two timers are created with this container, so disposing it in Dispose also releases
		/// them.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private Infragistics.Win.UltraWinTabControl.UltraTabControl tab;
		private Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage ultraTabSharedControlsPage1;
		private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tabPageBlock;
		private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tabPageProcesses;

		private System.Windows.Forms.Button cmdRefresh;
		private System.Windows.Forms.CheckBox chkAutoRefreshBlock;
		private System.Windows.Forms.Label lblAutoBlock;
		private System.Windows.Forms.NumericUpDown UDIntervalBlock;
		private Infragistics.Win.UltraWinGrid.UltraGrid gridBlock;

		private System.Windows.Forms.Label lblBlockSql;
		private System.Windows.Forms.RichTextBox txtBlockSQL;
		private Infragistics.Win.UltraWinGrid.UltraGrid gridProcess;
		private System.Windows.Forms.Label lblLastSql;
		private System.Windows.Forms.RichTextBox txtLastSql;
		private System.Windows.Forms.Label lblAutoProcess;
		private System.Windows.Forms.NumericUpDown UDIntervalProcess;
		private System.Windows.Forms.CheckBox chkAutoRefreshProcess;
		private System.Windows.Forms.Button btnRefreshProcess;
		private System.Windows.Forms.Timer timerBlock;
		private System.Windows.Forms.Timer timerProcess;
		private System.Windows.Forms.Label lblPath;
		private System.Windows.Forms.Button btnPath;
		private System.Windows.Forms.TextBox txtFile;
	
		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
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
			Infragistics.Win.Appearance appearance13 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance14 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance15 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance16 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance17 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance18 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance19 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance20 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance21 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance22 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance23 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance24 = new Infragistics.Win.Appearance();
			Infragistics.Win.UltraWinTabControl.UltraTab ultraTab1 = new Infragistics.Win.UltraWinTabControl.UltraTab();
			Infragistics.Win.UltraWinTabControl.UltraTab ultraTab2 = new Infragistics.Win.UltraWinTabControl.UltraTab();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmRunTime));
			this.tabPageBlock = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
			this.lblPath = new System.Windows.Forms.Label();
			this.btnPath = new System.Windows.Forms.Button();
			this.txtFile = new System.Windows.Forms.TextBox();
			this.lblBlockSql = new System.Windows.Forms.Label();
			this.txtBlockSQL = new System.Windows.Forms.RichTextBox();
			this.gridBlock = new Infragistics.Win.UltraWinGrid.UltraGrid();
			this.lblAutoBlock = new System.Windows.Forms.Label();
			this.UDIntervalBlock = new System.Windows.Forms.NumericUpDown();
			this.chkAutoRefreshBlock = new System.Windows.Forms.CheckBox();
			this.cmdRefresh = new System.Windows.Forms.Button();
			this.tabPageProcesses = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
			this.lblLastSql = new System.Windows.Forms.Label();
			this.txtLastSql = new System.Windows.Forms.RichTextBox();
			this.lblAutoProcess = new System.Windows.Forms.Label();
			this.UDIntervalProcess = new System.Windows.Forms.NumericUpDown();
			this.chkAutoRefreshProcess = new System.Windows.Forms.CheckBox();
			this.btnRefreshProcess = new System.Windows.Forms.Button();
			this.gridProcess = new Infragistics.Win.UltraWinGrid.UltraGrid();
			this.tab = new Infragistics.Win.UltraWinTabControl.UltraTabControl();
			this.ultraTabSharedControlsPage1 = new Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage();
			this.timerBlock = new System.Windows.Forms.Timer(this.components);
			this.timerProcess = new System.Windows.Forms.Timer(this.components);
			this.tabPageBlock.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.gridBlock)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.UDIntervalBlock)).BeginInit();
			this.tabPageProcesses.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.UDIntervalProcess)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.gridProcess)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tab)).BeginInit();
			this.tab.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabPageBlock
			// 
			this.tabPageBlock.Controls.Add(this.lblPath);
			this.tabPageBlock.Controls.Add(this.btnPath);
			this.tabPageBlock.Controls.Add(this.txtFile);
			this.tabPageBlock.Controls.Add(this.lblBlockSql);
			this.tabPageBlock.Controls.Add(this.txtBlockSQL);
			this.tabPageBlock.Controls.Add(this.gridBlock);
			this.tabPageBlock.Controls.Add(this.lblAutoBlock);
			this.tabPageBlock.Controls.Add(this.UDIntervalBlock);
			this.tabPageBlock.Controls.Add(this.chkAutoRefreshBlock);
			this.tabPageBlock.Controls.Add(this.cmdRefresh);
			this.tabPageBlock.Location = new System.Drawing.Point(2, 24);
			this.tabPageBlock.Name = "tabPageBlock";
			this.tabPageBlock.Size = new System.Drawing.Size(805, 463);
			// 
			// lblPath
			// 
			this.lblPath.AutoSize = true;
			this.lblPath.Location = new System.Drawing.Point(430, 21);
			this.lblPath.Name = "lblPath";
			this.lblPath.Size = new System.Drawing.Size(89, 12);
			this.lblPath.TabIndex = 12;
			this.lblPath.Text = "阻塞信息保存为";
			// 
			// btnPath
			// 
			this.btnPath.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnPath.Location = new System.Drawing.Point(770, 15);
			this.btnPath.Name = "btnPath";
			this.btnPath.Size = new System.Drawing.Size(32, 21);
			this.btnPath.TabIndex = 11;
			this.btnPath.Text = "...";
			this.btnPath.UseVisualStyleBackColor = true;
			this.btnPath.Click += new System.EventHandler(this.btnPath_Click);
			// 
			// txtFile
			// 
			this.txtFile.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtFile.Location = new System.Drawing.Point(525, 15);
			this.txtFile.Name = "txtFile";
			this.txtFile.Size = new System.Drawing.Size(243, 21);
			this.txtFile.TabIndex = 10;
			// 
			// lblBlockSql
			// 
			this.lblBlockSql.AutoSize = true;
			this.lblBlockSql.BackColor = System.Drawing.Color.Transparent;
			this.lblBlockSql.Location = new System.Drawing.Point(7, 305);
			this.lblBlockSql.Name = "lblBlockSql";
			this.lblBlockSql.Size = new System.Drawing.Size(107, 12);
			this.lblBlockSql.TabIndex = 9;
			this.lblBlockSql.Text = "引起阻塞的SQL语句";
			// 
			// txtBlockSQL
			// 
			this.txtBlockSQL.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtBlockSQL.Location = new System.Drawing.Point(7, 322);
			this.txtBlockSQL.Name = "txtBlockSQL";
			this.txtBlockSQL.Size = new System.Drawing.Size(795, 128);
			this.txtBlockSQL.TabIndex = 8;
			this.txtBlockSQL.Text = "";
			// 
			// gridBlock
			// 
			appearance1.BackColor = System.Drawing.SystemColors.Window;
			appearance1.BorderColor = System.Drawing.SystemColors.InactiveCaption;
			this.gridBlock.DisplayLayout.Appearance = appearance1;
			this.gridBlock.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
			this.gridBlock.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.False;
			appearance2.BackColor = System.Drawing.SystemColors.ActiveBorder;
			appearance2.BackColor2 = System.Drawing.SystemColors.ControlDark;
			appearance2.BackGradientStyle = Infragistics.Win.GradientStyle.Vertical;
			appearance2.BorderColor = System.Drawing.SystemColors.Window;
			this.gridBlock.DisplayLayout.GroupByBox.Appearance = appearance2;
			appearance3.ForeColor = System.Drawing.SystemColors.GrayText;
			this.gridBlock.DisplayLayout.GroupByBox.BandLabelAppearance = appearance3;
			this.gridBlock.DisplayLayout.GroupByBox.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
			this.gridBlock.DisplayLayout.GroupByBox.Hidden = true;
			appearance4.BackColor = System.Drawing.SystemColors.ControlLightLight;
			appearance4.BackColor2 = System.Drawing.SystemColors.Control;
			appearance4.BackGradientStyle = Infragistics.Win.GradientStyle.Horizontal;
			appearance4.ForeColor = System.Drawing.SystemColors.GrayText;
			this.gridBlock.DisplayLayout.GroupByBox.PromptAppearance = appearance4;
			this.gridBlock.DisplayLayout.MaxColScrollRegions = 1;
			this.gridBlock.DisplayLayout.MaxRowScrollRegions = 1;
			appearance5.BackColor = System.Drawing.SystemColors.Window;
			appearance5.ForeColor = System.Drawing.SystemColors.ControlText;
			this.gridBlock.DisplayLayout.Override.ActiveCellAppearance = appearance5;
			appearance6.BackColor = System.Drawing.SystemColors.Highlight;
			appearance6.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.gridBlock.DisplayLayout.Override.ActiveRowAppearance = appearance6;
			this.gridBlock.DisplayLayout.Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.True;
			this.gridBlock.DisplayLayout.Override.AllowRowSummaries = Infragistics.Win.UltraWinGrid.AllowRowSummaries.True;
			this.gridBlock.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
			this.gridBlock.DisplayLayout.Override.BorderStyleCell = Infragistics.Win.UIElementBorderStyle.Dotted;
			this.gridBlock.DisplayLayout.Override.BorderStyleRow = Infragistics.Win.UIElementBorderStyle.Dotted;
			appearance7.BackColor = System.Drawing.SystemColors.Window;
			this.gridBlock.DisplayLayout.Override.CardAreaAppearance = appearance7;
			appearance8.BorderColor = System.Drawing.Color.Silver;
			appearance8.TextTrimming = Infragistics.Win.TextTrimming.EllipsisCharacter;
			this.gridBlock.DisplayLayout.Override.CellAppearance = appearance8;
			this.gridBlock.DisplayLayout.Override.CellClickAction = Infragistics.Win.UltraWinGrid.CellClickAction.EditAndSelectText;
			this.gridBlock.DisplayLayout.Override.CellPadding = 0;
			appearance9.BackColor = System.Drawing.SystemColors.Control;
			appearance9.BackColor2 = System.Drawing.SystemColors.ControlDark;
			appearance9.BackGradientAlignment = Infragistics.Win.GradientAlignment.Element;
			appearance9.BackGradientStyle = Infragistics.Win.GradientStyle.Horizontal;
			appearance9.BorderColor = System.Drawing.SystemColors.Window;
			this.gridBlock.DisplayLayout.Override.GroupByRowAppearance = appearance9;
			appearance10.TextHAlign = Infragistics.Win.HAlign.Left;
			this.gridBlock.DisplayLayout.Override.HeaderAppearance = appearance10;
			this.gridBlock.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
			this.gridBlock.DisplayLayout.Override.HeaderStyle = Infragistics.Win.HeaderStyle.WindowsXPCommand;
			appearance11.BackColor = System.Drawing.SystemColors.Window;
			appearance11.BorderColor = System.Drawing.Color.Silver;
			this.gridBlock.DisplayLayout.Override.RowAppearance = appearance11;
			this.gridBlock.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.False;
			appearance12.BackColor = System.Drawing.SystemColors.ControlLight;
			this.gridBlock.DisplayLayout.Override.TemplateAddRowAppearance = appearance12;
			this.gridBlock.DisplayLayout.ScrollBounds = Infragistics.Win.UltraWinGrid.ScrollBounds.ScrollToFill;
			this.gridBlock.DisplayLayout.ScrollStyle = Infragistics.Win.UltraWinGrid.ScrollStyle.Immediate;
			this.gridBlock.DisplayLayout.ViewStyleBand = Infragistics.Win.UltraWinGrid.ViewStyleBand.OutlookGroupBy;
			this.gridBlock.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(134)));
			this.gridBlock.Location = new System.Drawing.Point(7, 43);
			this.gridBlock.Name = "gridBlock";
			this.gridBlock.Size = new System.Drawing.Size(795, 242);
			this.gridBlock.TabIndex = 7;
			this.gridBlock.Text = "ultraGrid1";
			// 
			// lblAutoBlock
			// 
			this.lblAutoBlock.AutoSize = true;
			this.lblAutoBlock.Location = new System.Drawing.Point(212, 19);
			this.lblAutoBlock.Name = "lblAutoBlock";
			this.lblAutoBlock.Size = new System.Drawing.Size(17, 12);
			this.lblAutoBlock.TabIndex = 6;
			this.lblAutoBlock.Text = "秒";
			// 
			// UDIntervalBlock
			// 
			this.UDIntervalBlock.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.UDIntervalBlock.Location = new System.Drawing.Point(156, 17);
			this.UDIntervalBlock.Maximum = new System.Decimal(new int[] {
																			9999,
																			0,
																			0,
																			0});
			this.UDIntervalBlock.Minimum = new System.Decimal(new int[] {
																			1,
																			0,
																			0,
																			0});
			this.UDIntervalBlock.Name = "UDIntervalBlock";
			this.UDIntervalBlock.Size = new System.Drawing.Size(50, 17);
			this.UDIntervalBlock.TabIndex = 5;
			this.UDIntervalBlock.Value = new System.Decimal(new int[] {
																		  3,
																		  0,
																		  0,
																		  0});
			this.UDIntervalBlock.ValueChanged += new System.EventHandler(this.UDIntervalBlock_ValueChanged);
			// 
			// chkAutoRefreshBlock
			// 
			this.chkAutoRefreshBlock.AutoSize = true;
			this.chkAutoRefreshBlock.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.chkAutoRefreshBlock.Location = new System.Drawing.Point(78, 17);
			this.chkAutoRefreshBlock.Name = "chkAutoRefreshBlock";
			this.chkAutoRefreshBlock.Size = new System.Drawing.Size(70, 16);
			this.chkAutoRefreshBlock.TabIndex = 4;
			this.chkAutoRefreshBlock.Text = "自动刷新";
			this.chkAutoRefreshBlock.UseVisualStyleBackColor = true;
			this.chkAutoRefreshBlock.CheckedChanged += new System.EventHandler(this.chkAutoRefreshBlock_CheckedChanged);
			// 
			// cmdRefresh
			// 
			this.cmdRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.cmdRefresh.Location = new System.Drawing.Point(7, 13);
			this.cmdRefresh.Name = "cmdRefresh";
			this.cmdRefresh.Size = new System.Drawing.Size(65, 23);
			this.cmdRefresh.TabIndex = 3;
			this.cmdRefresh.Text = "刷新";
			this.cmdRefresh.UseVisualStyleBackColor = true;
			this.cmdRefresh.Click += new System.EventHandler(this.cmdRefresh_Click);
			// 
			// tabPageProcesses
			// 
			this.tabPageProcesses.Controls.Add(this.lblLastSql);
			this.tabPageProcesses.Controls.Add(this.txtLastSql);
			this.tabPageProcesses.Controls.Add(this.lblAutoProcess);
			this.tabPageProcesses.Controls.Add(this.UDIntervalProcess);
			this.tabPageProcesses.Controls.Add(this.chkAutoRefreshProcess);
			this.tabPageProcesses.Controls.Add(this.btnRefreshProcess);
			this.tabPageProcesses.Controls.Add(this.gridProcess);
			this.tabPageProcesses.Location = new System.Drawing.Point(-10000, -10000);
			this.tabPageProcesses.Name = "tabPageProcesses";
			this.tabPageProcesses.Size = new System.Drawing.Size(805, 463);
			// 
			// lblLastSql
			// 
			this.lblLastSql.AutoSize = true;
			this.lblLastSql.BackColor = System.Drawing.Color.Transparent;
			this.lblLastSql.Location = new System.Drawing.Point(7, 305);
			this.lblLastSql.Name = "lblLastSql";
			this.lblLastSql.Size = new System.Drawing.Size(137, 12);
			this.lblLastSql.TabIndex = 14;
			this.lblLastSql.Text = "进程X最后执行的SQL语句";
			// 
			// txtLastSql
			// 
			this.txtLastSql.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtLastSql.Location = new System.Drawing.Point(7, 322);
			this.txtLastSql.Name = "txtLastSql";
			this.txtLastSql.Size = new System.Drawing.Size(795, 128);
			this.txtLastSql.TabIndex = 13;
			this.txtLastSql.Text = "";
			// 
			// lblAutoProcess
			// 
			this.lblAutoProcess.AutoSize = true;
			this.lblAutoProcess.Location = new System.Drawing.Point(212, 19);
			this.lblAutoProcess.Name = "lblAutoProcess";
			this.lblAutoProcess.Size = new System.Drawing.Size(17, 12);
			this.lblAutoProcess.TabIndex = 12;
			this.lblAutoProcess.Text = "秒";
			// 
			// UDIntervalProcess
			// 
			this.UDIntervalProcess.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.UDIntervalProcess.Location = new System.Drawing.Point(156, 17);
			this.UDIntervalProcess.Maximum = new System.Decimal(new int[] {
																			  9999,
																			  0,
																			  0,
																			  0});
			this.UDIntervalProcess.Minimum = new System.Decimal(new int[] {
																			  1,
																			  0,
																			  0,
																			  0});
			this.UDIntervalProcess.Name = "UDIntervalProcess";
			this.UDIntervalProcess.Size = new System.Drawing.Size(50, 17);
			this.UDIntervalProcess.TabIndex = 11;
			this.UDIntervalProcess.Value = new System.Decimal(new int[] {
																			5,
																			0,
																			0,
																			0});
			this.UDIntervalProcess.ValueChanged += new System.EventHandler(this.UDIntervalProcess_ValueChanged);
			// 
			// chkAutoRefreshProcess
			// 
			this.chkAutoRefreshProcess.AutoSize = true;
			this.chkAutoRefreshProcess.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.chkAutoRefreshProcess.Location = new System.Drawing.Point(78, 17);
			this.chkAutoRefreshProcess.Name = "chkAutoRefreshProcess";
			this.chkAutoRefreshProcess.Size = new System.Drawing.Size(70, 16);
			this.chkAutoRefreshProcess.TabIndex = 10;
			this.chkAutoRefreshProcess.Text = "自动刷新";
			this.chkAutoRefreshProcess.UseVisualStyleBackColor = true;
			this.chkAutoRefreshProcess.CheckedChanged += new System.EventHandler(this.chkAutoRefreshProcess_CheckedChanged);
			// 
			// btnRefreshProcess
			// 
			this.btnRefreshProcess.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnRefreshProcess.Location = new System.Drawing.Point(7, 13);
			this.btnRefreshProcess.Name = "btnRefreshProcess";
			this.btnRefreshProcess.Size = new System.Drawing.Size(65, 23);
			this.btnRefreshProcess.TabIndex = 9;
			this.btnRefreshProcess.Text = "刷新";
			this.btnRefreshProcess.UseVisualStyleBackColor = true;
			this.btnRefreshProcess.Click += new System.EventHandler(this.btnRefreshProcess_Click);
			// 
			// gridProcess
			// 
			appearance13.BackColor = System.Drawing.SystemColors.Window;
			appearance13.BorderColor = System.Drawing.SystemColors.InactiveCaption;
			this.gridProcess.DisplayLayout.Appearance = appearance13;
			this.gridProcess.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
			this.gridProcess.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.False;
			appearance14.BackColor = System.Drawing.SystemColors.ActiveBorder;
			appearance14.BackColor2 = System.Drawing.SystemColors.ControlDark;
			appearance14.BackGradientStyle = Infragistics.Win.GradientStyle.Vertical;
			appearance14.BorderColor = System.Drawing.SystemColors.Window;
			this.gridProcess.DisplayLayout.GroupByBox.Appearance = appearance14;
			appearance15.ForeColor = System.Drawing.SystemColors.GrayText;
			this.gridProcess.DisplayLayout.GroupByBox.BandLabelAppearance = appearance15;
			this.gridProcess.DisplayLayout.GroupByBox.BorderStyle = Infragistics.Win.UIElementBorderStyle.Solid;
			this.gridProcess.DisplayLayout.GroupByBox.Hidden = true;
			appearance16.BackColor = System.Drawing.SystemColors.ControlLightLight;
			appearance16.BackColor2 = System.Drawing.SystemColors.Control;
			appearance16.BackGradientStyle = Infragistics.Win.GradientStyle.Horizontal;
			appearance16.ForeColor = System.Drawing.SystemColors.GrayText;
			this.gridProcess.DisplayLayout.GroupByBox.PromptAppearance = appearance16;
			this.gridProcess.DisplayLayout.MaxColScrollRegions = 1;
			this.gridProcess.DisplayLayout.MaxRowScrollRegions = 1;
			appearance17.BackColor = System.Drawing.SystemColors.Window;
			appearance17.ForeColor = System.Drawing.SystemColors.ControlText;
			this.gridProcess.DisplayLayout.Override.ActiveCellAppearance = appearance17;
			appearance18.BackColor = System.Drawing.SystemColors.Highlight;
			appearance18.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.gridProcess.DisplayLayout.Override.ActiveRowAppearance = appearance18;
			this.gridProcess.DisplayLayout.Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.True;
			this.gridProcess.DisplayLayout.Override.AllowRowSummaries = Infragistics.Win.UltraWinGrid.AllowRowSummaries.True;
			this.gridProcess.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.False;
			this.gridProcess.DisplayLayout.Override.BorderStyleCell = Infragistics.Win.UIElementBorderStyle.Dotted;
			this.gridProcess.DisplayLayout.Override.BorderStyleRow = Infragistics.Win.UIElementBorderStyle.Dotted;
			appearance19.BackColor = System.Drawing.SystemColors.Window;
			this.gridProcess.DisplayLayout.Override.CardAreaAppearance = appearance19;
			appearance20.BorderColor = System.Drawing.Color.Silver;
			appearance20.TextTrimming = Infragistics.Win.TextTrimming.EllipsisCharacter;
			this.gridProcess.DisplayLayout.Override.CellAppearance = appearance20;
			this.gridProcess.DisplayLayout.Override.CellClickAction = Infragistics.Win.UltraWinGrid.CellClickAction.EditAndSelectText;
			this.gridProcess.DisplayLayout.Override.CellPadding = 0;
			appearance21.BackColor = System.Drawing.SystemColors.Control;
			appearance21.BackColor2 = System.Drawing.SystemColors.ControlDark;
			appearance21.BackGradientAlignment = Infragistics.Win.GradientAlignment.Element;
			appearance21.BackGradientStyle = Infragistics.Win.GradientStyle.Horizontal;
			appearance21.BorderColor = System.Drawing.SystemColors.Window;
			this.gridProcess.DisplayLayout.Override.GroupByRowAppearance = appearance21;
			appearance22.TextHAlign = Infragistics.Win.HAlign.Left;
			this.gridProcess.DisplayLayout.Override.HeaderAppearance = appearance22;
			this.gridProcess.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
			this.gridProcess.DisplayLayout.Override.HeaderStyle = Infragistics.Win.HeaderStyle.WindowsXPCommand;
			appearance23.BackColor = System.Drawing.SystemColors.Window;
			appearance23.BorderColor = System.Drawing.Color.Silver;
			this.gridProcess.DisplayLayout.Override.RowAppearance = appearance23;
			this.gridProcess.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.False;
			appearance24.BackColor = System.Drawing.SystemColors.ControlLight;
			this.gridProcess.DisplayLayout.Override.TemplateAddRowAppearance = appearance24;
			this.gridProcess.DisplayLayout.ScrollBounds = Infragistics.Win.UltraWinGrid.ScrollBounds.ScrollToFill;
			this.gridProcess.DisplayLayout.ScrollStyle = Infragistics.Win.UltraWinGrid.ScrollStyle.Immediate;
			this.gridProcess.DisplayLayout.ViewStyleBand = Infragistics.Win.UltraWinGrid.ViewStyleBand.OutlookGroupBy;
			this.gridProcess.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(134)));
			this.gridProcess.Location = new System.Drawing.Point(7, 43);
			this.gridProcess.Name = "gridProcess";
			this.gridProcess.Size = new System.Drawing.Size(799, 242);
			this.gridProcess.TabIndex = 8;
			this.gridProcess.Text = "ultraGrid1";
			this.gridProcess.AfterRowActivate += new System.EventHandler(this.gridProcess_AfterRowActivate);
			// 
			// tab
			// 
			this.tab.Controls.Add(this.ultraTabSharedControlsPage1);
			this.tab.Controls.Add(this.tabPageBlock);
			this.tab.Controls.Add(this.tabPageProcesses);
			this.tab.Location = new System.Drawing.Point(3, 12);
			this.tab.Name = "tab";
			this.tab.SharedControlsPage = this.ultraTabSharedControlsPage1;
			this.tab.Size = new System.Drawing.Size(809, 489);
			this.tab.TabIndex = 7;
			ultraTab1.TabPage = this.tabPageBlock;
			ultraTab1.Text = "阻塞信息";
			ultraTab2.TabPage = this.tabPageProcesses;
			ultraTab2.Text = "进程列表";
			this.tab.Tabs.AddRange(new Infragistics.Win.UltraWinTabControl.UltraTab[] {
																						  ultraTab1,
																						  ultraTab2});
			this.tab.ViewStyle = Infragistics.Win.UltraWinTabControl.ViewStyle.Standard;
			// 
			// ultraTabSharedControlsPage1
			// 
			this.ultraTabSharedControlsPage1.Location = new System.Drawing.Point(-10000, -10000);
			this.ultraTabSharedControlsPage1.Name = "ultraTabSharedControlsPage1";
			this.ultraTabSharedControlsPage1.Size = new System.Drawing.Size(805, 463);
			// 
			// timerBlock
			// 
			this.timerBlock.Tick += new System.EventHandler(this.timerBlock_Tick);
			// 
			// timerProcess
			// 
			this.timerProcess.Tick += new System.EventHandler(this.timerProcess_Tick);
			// 
			// FrmRunTime
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(940, 532);
			this.Controls.Add(this.tab);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "FrmRunTime";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "运行状态";
			this.Resize += new System.EventHandler(this.FrmRunTime_Resize);
			this.Load += new System.EventHandler(this.FrmRunTime_Load);
			this.tabPageBlock.ResumeLayout(false);
			this.tabPageBlock.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.gridBlock)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.UDIntervalBlock)).EndInit();
			this.tabPageProcesses.ResumeLayout(false);
			this.tabPageProcesses.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.UDIntervalProcess)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.gridProcess)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tab)).EndInit();
			this.tab.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		/// <summary>
		/// Set only by the constructor and passed unchanged to every Instance the handlers create.
		/// </summary>
		private string _cnString="";
		public FrmRunTime(string cnString)
		{
			_cnString=cnString;
			InitializeComponent();
		}
		private void cmdRefresh_Click(object sender, System.EventArgs e)
		{
			string Str="";
			try
			{
				this.Cursor=System.Windows.Forms.Cursors.WaitCursor;
				Instance Ins = new Instance(_cnString);
				DataSet ds=Ins.GetBlockedProcess();
				// Table 0 fills the grid; table 1 drives the log below, one entry for each row it
				// holds.
				gridBlock.DataSource = ds.Tables[0];
				foreach(DataRow row in ds.Tables[1].Rows)
				{
					// The time stamped is when this refresh ran, not a value from the row; column
					// 3 names the blocking process and column 2 supplies the SQL text.
					Str="发生阻塞时间"+DateTime.Now.ToString()+",导致阻塞的进程是"+row[3].ToString()+":\n";
					Str+=row[2].ToString();
					// The box is never cleared, so entries pile up across manual and timed
					// refreshes.
					txtBlockSQL.Text=txtBlockSQL.Text+"\n"+Str;
					// Putting the caret at the end and scrolling to it keeps the newest entry in
					// view.
					txtBlockSQL.Select(txtBlockSQL.TextLength,0);
					txtBlockSQL.ScrollToCaret();
					// A blank path logs to the screen only; otherwise the file is opened, appended
					// to and closed once per row.
					if(txtFile.Text.Trim()!="")
					{
						using(StreamWriter sw=File.AppendText(txtFile.Text.Trim()))
						{
							sw.WriteLine(Str);
							sw.Close();
						}
					}
				}
			}
			catch(Exception Ex)
			{
				// A failure stops the loop, so rows after it are neither shown nor written, while
				// earlier ones stay.
				System.Windows.Forms.MessageBox.Show(Ex.Message,this.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			finally
			{
				this.Cursor=System.Windows.Forms.Cursors.Default;
			}
		}
		private void btnRefreshProcess_Click(object sender, System.EventArgs e)
		{
			try
			{
				this.Cursor=System.Windows.Forms.Cursors.WaitCursor;
				Instance Ins = new Instance(_cnString);
				DataTable dt=Ins.GetAllProcesses();
				// Each refresh replaces the grid's source with a fresh table.
				gridProcess.DataSource = dt;
			}
			catch(Exception Ex)
			{
				System.Windows.Forms.MessageBox.Show(Ex.Message,this.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			finally
			{
				this.Cursor=System.Windows.Forms.Cursors.Default;
			}
		}

		private void timerBlock_Tick(object sender, System.EventArgs e)
		{
			// The timer rests while the refresh, and any error box it shows, is open, so ticks do
			// not stack up boxes; it starts again if auto refresh is still checked.
			timerBlock.Enabled=false;
			cmdRefresh_Click(sender,e);
			timerBlock.Enabled=chkAutoRefreshBlock.Checked;
		}

		private void timerProcess_Tick(object sender, System.EventArgs e)
		{
			// Same pause-and-resume pattern as the block timer.
			timerProcess.Enabled=false;
			btnRefreshProcess_Click(sender,e);
			timerProcess.Enabled=chkAutoRefreshProcess.Checked;
		}

		private void chkAutoRefreshBlock_CheckedChanged(object sender, System.EventArgs e)
		{
			// The value is a whole number from 1 to 9999, so its text parses as an int; for
			// example, 3 gives 3000 ms. The interval is set before enabling so the first tick uses
			// it.
			timerBlock.Interval=int.Parse(UDIntervalBlock.Value.ToString())*1000;
			timerBlock.Enabled=chkAutoRefreshBlock.Checked;
		}

		private void UDIntervalBlock_ValueChanged(object sender, System.EventArgs e)
		{
			timerBlock.Interval=int.Parse(UDIntervalBlock.Value.ToString())*1000;
		}

		private void chkAutoRefreshProcess_CheckedChanged(object sender, System.EventArgs e)
		{
			timerProcess.Interval=int.Parse(UDIntervalProcess.Value.ToString())*1000;
			timerProcess.Enabled=chkAutoRefreshProcess.Checked;
		}

		private void UDIntervalProcess_ValueChanged(object sender, System.EventArgs e)
		{
			timerProcess.Interval=int.Parse(UDIntervalProcess.Value.ToString())*1000;
		}

		private void btnPath_Click(object sender, System.EventArgs e)
		{
			try
			{
				System.Windows.Forms.SaveFileDialog sfd=new System.Windows.Forms.SaveFileDialog();
				sfd.Filter="文本文件(*.txt)|*.txt";
				sfd.FilterIndex = 2 ;
				sfd.RestoreDirectory = true ;
				sfd.CheckFileExists=false;
				if(sfd.ShowDialog()==System.Windows.Forms.DialogResult.OK)
				{
					// Only the path is kept here; the file is created by the first append in the
					// block refresh.
					txtFile.Text=sfd.FileName.Trim();
				}
				else
				{
					return;
				}
			}
			catch(Exception Ex)
			{
				System.Windows.Forms.MessageBox.Show(Ex.Message,this.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void gridProcess_AfterRowActivate(object sender, System.EventArgs e)
		{
			// With no rows there is no active row to read from.
			if(gridProcess.Rows.Count==0)
			{
				return;
			}
			// The first cell is taken as the process id, and a blank id skips the lookup.
			string spid=gridProcess.ActiveRow.Cells[0].Text.Trim();
			if(spid=="")
			{
				return;
			}
			try
			{
				// The label changes before the query, so it shows the new id even if the lookup
				// fails.
				lblLastSql.Text="进程"+spid+"最后执行的SQL语句:";
				Instance Ins = new Instance(_cnString);
				// Non-numeric id text makes int.Parse throw, which lands in the message box below.
				txtLastSql.Text=Ins.GetProcessSql(int.Parse(spid));
			}
			catch(Exception Ex)
			{
				System.Windows.Forms.MessageBox.Show(Ex.Message,this.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void FrmRunTime_Resize(object sender, System.EventArgs e)
		{
			try
			{
				tab.Width=this.ClientSize.Width-15;
				tab.Height=this.ClientSize.Height-tab.Top;
				// Math.Abs keeps the width non-negative when the window is made very narrow.
				gridBlock.Width=Math.Abs(tab.Width-15);
				gridProcess.Width=gridBlock.Width;
				txtBlockSQL.Width=gridBlock.Width;
				txtLastSql.Width=gridBlock.Width;
				// The grid gets 55% and the text box 30% of the space below the grid's top, with
				// the label 17 px above the box. For example, a tab height of 489 and grid top of
				// 43 give a grid of 245, and a box of 133 at top 318.
				gridBlock.Height=(int)((tab.Height-gridBlock.Top)*0.55);
				gridProcess.Height=gridBlock.Height;
				txtBlockSQL.Top=gridBlock.Top+gridBlock.Height+30;
				txtBlockSQL.Height=(int)((tab.Height-gridBlock.Top)*0.30);
				txtLastSql.Top=txtBlockSQL.Top;
				txtLastSql.Height=txtBlockSQL.Height;
				lblBlockSql.Top=txtBlockSQL.Top -17;
				lblLastSql.Top=txtLastSql.Top -17;
				// The path controls are right-aligned: the button sits 12 px inside the tab's
				// edge, with the text box and label each 5 px to the left.
				btnPath.Left=tab.Left+tab.Width-btnPath.Width-12;
				txtFile.Left=btnPath.Left-txtFile.Width-5;
				lblPath.Left=txtFile.Left-lblPath.Width-5;
			}
			catch
			{
			}
		}

		private void FrmRunTime_Load(object sender, System.EventArgs e)
		{
			// Runs the layout once so the first display fits the form's client size rather than
			// the designer sizes.
			FrmRunTime_Resize(sender,e);
		}
	}
}
