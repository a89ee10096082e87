// Stand-in for AutoCAD's ribbon API (AdWindows): only the types and members that
// 002_iautocad calls, plus ShowRibbon, by which a host brings its ribbon up.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonItem { }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonButton : RibbonItem
    {
        public string Text { get; set; }
        public string Name { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        /// <summary>
        /// Does nothing here, unlike the WPF control's UpdateLayout, which lays the ribbon out.
        /// </summary>
        public void UpdateLayout() { }
    }

    public static class ComponentManager
    {
        // Null until the host brings its ribbon up.
        public static RibbonControl Ribbon { get; private set; }

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        public static void ShowRibbon()
        {
            Ribbon = new RibbonControl();
            ItemInitialized?.Invoke(null, new RibbonItemEventArgs());
        }
    }
}
