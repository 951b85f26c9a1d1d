// Stand-in for Infragistics.Win.UltraWinTabControl, built on WinForms' TabControl: one page per
// UltraTab, switched with SelectedTab = Tabs[i]. The shared controls page is never shown.
namespace Infragistics.Win.UltraWinTabControl
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Windows.Forms;

    public enum ViewStyle { Standard }

    public class UltraTabPageControl : TabPage
    {
    }

    public class UltraTabSharedControlsPage : Panel
    {
    }

    public class UltraTab
    {
        public UltraTabPageControl TabPage { get; set; }
        public string Text { get; set; }
    }

    public class UltraTabsCollection : Collection<UltraTab>
    {
        private readonly TabControl _owner;
        internal UltraTabsCollection(TabControl owner) { _owner = owner; }

        public void AddRange(UltraTab[] tabs)
        {
            foreach (UltraTab tab in tabs)
            {
                Add(tab);
                tab.TabPage.Text = tab.Text;
                if (!_owner.TabPages.Contains(tab.TabPage)) _owner.TabPages.Add(tab.TabPage);
            }
        }
    }

    public class UltraTabControl : TabControl, ISupportInitialize
    {
        private readonly UltraTabsCollection _tabs;

        public UltraTabControl() { _tabs = new UltraTabsCollection(this); }

        public UltraTabsCollection Tabs { get { return _tabs; } }
        public UltraTabSharedControlsPage SharedControlsPage { get; set; }
        public ViewStyle ViewStyle { get; set; }

        public new UltraTab SelectedTab
        {
            get
            {
                foreach (UltraTab tab in _tabs) if (tab.TabPage == base.SelectedTab) return tab;
                return null;
            }
            set { base.SelectedTab = value.TabPage; }
        }

        public void BeginInit() { }
        public void EndInit() { }

        protected override Control.ControlCollection CreateControlsInstance() { return new PageCollection(this); }

        private class PageCollection : TabControl.ControlCollection
        {
            public PageCollection(TabControl owner) : base(owner) { }

            public override void Add(Control value)
            {
                // Any control that is not a TabPage, such as the shared controls page added in
                // InitializeComponent, is dropped here without error. In Infragistics the tab
                // control keeps that page among its controls.
                if (value is TabPage) base.Add(value);
            }
        }
    }
}
