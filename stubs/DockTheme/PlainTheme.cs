// Stand-in for a DockPanelSuite theme package (none is served here, and DockPanelSuite refuses to
// show a window without a theme): the plainest theme whose eleven factories all work. Panes get no
// caption or tab strip; the drag indicators are made only while a window is dragged.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using static WeifenLuo.WinFormsUI.Docking.DockPanelExtender;

namespace Mirorel.KC501.Studio
{
    public class PlainTheme : ThemeBase
    {
        public PlainTheme()
        {
            var factory = new PlainFactory();
            Extender.AutoHideStripFactory = factory;
            Extender.AutoHideWindowFactory = factory;
            Extender.WindowSplitterControlFactory = factory;
            Extender.DockWindowFactory = factory;
            Extender.DockPaneSplitterControlFactory = factory;
            Extender.DockPaneCaptionFactory = factory;
            Extender.DockPaneStripFactory = factory;
            Extender.DockIndicatorFactory = factory;
            Extender.DockOutlineFactory = factory;
            Extender.PaneIndicatorFactory = factory;
            Extender.PanelIndicatorFactory = factory;
        }

        private class PlainFactory : IAutoHideStripFactory, IAutoHideWindowFactory, IWindowSplitterControlFactory,
            IDockWindowFactory, IDockPaneSplitterControlFactory, IDockPaneCaptionFactory, IDockPaneStripFactory,
            IDockIndicatorFactory, IDockOutlineFactory, IPaneIndicatorFactory, IPanelIndicatorFactory
        {
            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) { return new PlainAutoHideStrip(panel); }
            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) { return new DockPanel.AutoHideWindowControl(panel); }
            public SplitterBase CreateSplitterControl(ISplitterHost host) { return new SplitterBase(); }
            public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) { return new PlainDockWindow(dockPanel, dockState); }
            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) { return new DockPane.SplitterControlBase(pane); }
            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) { return new PlainCaption(pane); }
            public DockPaneStripBase CreateDockPaneStrip(DockPane pane) { return new PlainStrip(pane); }
            /// <summary>
            /// The dock indicator, outline and pane and panel indicators come back null, whereas
            /// DockPanelSuite's bundled themes return drawn ones.
            /// </summary>
            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler) { return null; }
            public DockOutlineBase CreateDockOutline() { return null; }
            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) { return null; }
            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) { return null; }
        }

        private class PlainDockWindow : DockWindow
        {
            public PlainDockWindow(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState) { }
        }

        private class PlainAutoHideStrip : AutoHideStripBase
        {
            /// <summary>
            /// The auto-hide strip is hidden and has no tabs, so an auto-hidden window gets no tab
            /// to reopen it by, unlike in the bundled themes.
            /// </summary>
            public PlainAutoHideStrip(DockPanel panel) : base(panel) { Visible = false; }
            protected override Rectangle GetTabBounds(Tab tab) { return Rectangle.Empty; }
            protected override IDockContent HitTest(Point point) { return null; }
            protected override int MeasureHeight() { return 0; }
        }

        private class PlainCaption : DockPaneCaptionBase
        {
            public PlainCaption(DockPane pane) : base(pane) { }
            protected override int MeasureHeight() { return 0; }
        }

        private class PlainStrip : DockPaneStripBase
        {
            public PlainStrip(DockPane pane) : base(pane) { }
            protected override void EnsureTabVisible(IDockContent content) { }
            public override GraphicsPath GetOutline(int index) { return new GraphicsPath(); }
            protected override Rectangle GetTabBounds(Tab tab) { return Rectangle.Empty; }
            protected override int HitTest(Point point) { return -1; }
            protected override int MeasureHeight() { return 0; }
        }
    }
}
