// Stand-in for Infragistics.Win.UltraWinGrid, built on WinForms' DataGrid: it shows its DataSource
// (a DataTable, or a DataSet's first table with the child rows of its relations reachable), counts
// the rows and raises AfterRowActivate when the user picks another row. Layout settings change
// nothing.
using System;
using System.Data;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    public enum AllowRowSummaries { False, True }
    public enum CellClickAction { EditAndSelectText }
    public enum FixedRowSortOrder { Sorted }
    public enum HeaderClickAction { SortMulti }
    public enum ScrollBounds { ScrollToFill }
    public enum ScrollStyle { Immediate }
    public enum ViewStyleBand { OutlookGroupBy }

    public class UltraGrid : DataGrid
    {
        private readonly UltraGridLayout _displayLayout = new UltraGridLayout();
        private int _activeRow = -1;

        public event EventHandler AfterRowActivate;

        public UltraGrid()
        {
            ReadOnly = true;
            CaptionVisible = false;
            CurrentCellChanged += delegate
            {
                if (CurrentRowIndex == _activeRow) return;
                _activeRow = CurrentRowIndex;
                if (AfterRowActivate != null) AfterRowActivate(this, EventArgs.Empty);
            };
        }

        public UltraGridLayout DisplayLayout { get { return _displayLayout; } }

        public new object DataSource
        {
            get { return base.DataSource; }
            set
            {
                DataSet ds = value as DataSet;
                SetDataBinding(value, ds != null && ds.Tables.Count > 0 ? ds.Tables[0].TableName : "");
                _activeRow = CurrentRowIndex;
            }
        }

        private CurrencyManager Manager
        {
            get { return base.DataSource == null ? null : (CurrencyManager)BindingContext[base.DataSource, DataMember]; }
        }

        /// <summary>
        /// Returns a new object holding only the current row count, unlike Infragistics, whose Rows
        /// is the grid's own collection and also returns each UltraGridRow by index.
        /// </summary>
        public RowsCollection Rows { get { return new RowsCollection(Manager == null ? 0 : Manager.Count); } }

        public UltraGridRow ActiveRow
        {
            get { return Manager == null || Manager.Count == 0 ? null : new UltraGridRow(((DataRowView)Manager.Current).Row); }
        }
    }

    public class RowsCollection
    {
        internal RowsCollection(int count) { Count = count; }
        public int Count { get; private set; }
    }

    public class UltraGridRow
    {
        private readonly DataRow _row;
        internal UltraGridRow(DataRow row) { _row = row; }
        public CellsCollection Cells { get { return new CellsCollection(_row); } }
    }

    public class CellsCollection
    {
        private readonly DataRow _row;
        internal CellsCollection(DataRow row) { _row = row; }
        /// <summary>
        /// Takes only a column position, whereas the Infragistics cells collection also accepts a
        /// column key.
        /// </summary>
        public UltraGridCell this[int index] { get { return new UltraGridCell(_row[index]); } }
    }

    public class UltraGridCell
    {
        internal UltraGridCell(object value) { Text = value == null ? "" : value.ToString(); }
        public string Text { get; private set; }
    }

    public class UltraGridLayout
    {
        private readonly GroupByBox _groupByBox = new GroupByBox();
        private readonly UltraGridOverride _override = new UltraGridOverride();
        public Appearance Appearance { get; set; }
        public UIElementBorderStyle BorderStyle { get; set; }
        public DefaultableBoolean CaptionVisible { get; set; }
        public GroupByBox GroupByBox { get { return _groupByBox; } }
        public int MaxColScrollRegions { get; set; }
        public int MaxRowScrollRegions { get; set; }
        public UltraGridOverride Override { get { return _override; } }
        public ScrollBounds ScrollBounds { get; set; }
        public ScrollStyle ScrollStyle { get; set; }
        public ViewStyleBand ViewStyleBand { get; set; }
    }

    public class GroupByBox
    {
        public Appearance Appearance { get; set; }
        public Appearance BandLabelAppearance { get; set; }
        public Appearance PromptAppearance { get; set; }
        public UIElementBorderStyle BorderStyle { get; set; }
        public bool Hidden { get; set; }
    }

    public class UltraGridOverride
    {
        public Appearance ActiveCellAppearance { get; set; }
        public Appearance ActiveRowAppearance { get; set; }
        public Appearance CardAreaAppearance { get; set; }
        public Appearance CellAppearance { get; set; }
        public Appearance GroupByRowAppearance { get; set; }
        public Appearance HeaderAppearance { get; set; }
        public Appearance RowAppearance { get; set; }
        public Appearance TemplateAddRowAppearance { get; set; }
        public DefaultableBoolean AllowRowFiltering { get; set; }
        public AllowRowSummaries AllowRowSummaries { get; set; }
        public DefaultableBoolean AllowUpdate { get; set; }
        public UIElementBorderStyle BorderStyleCell { get; set; }
        public UIElementBorderStyle BorderStyleRow { get; set; }
        public CellClickAction CellClickAction { get; set; }
        public int CellPadding { get; set; }
        public FixedRowSortOrder FixedRowSortOrder { get; set; }
        public HeaderClickAction HeaderClickAction { get; set; }
        public HeaderStyle HeaderStyle { get; set; }
        public DefaultableBoolean RowSelectors { get; set; }
    }
}
