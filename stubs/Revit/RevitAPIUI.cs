// Stand-in for the Revit UI API (RevitAPIUI.dll): only the types and members
// that 001_irevit calls, plus what a host needs to list the ribbon it was given.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0 }

    public enum PostableCommand { Close }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class RevitCommandId
    {
        private RevitCommandId(PostableCommand command) { Command = command; }

        internal PostableCommand Command { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand)
        {
            return new RevitCommandId(postableCommand);
        }
    }

    public class UIApplication
    {
        private Document active;

        public UIApplication(ApplicationServices.Application application) { Application = application; }

        public ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument =>
            Application.Documents.Contains(active) ? new UIDocument(active) : null;

        public UIDocument OpenAndActivateDocument(string pathName)
        {
            active = Application.Documents.FirstOrDefault(d => d.PathName == pathName)
                ?? Application.Open(Document.Load(Application, pathName));
            return new UIDocument(active);
        }

        public void PostCommand(RevitCommandId commandId)
        {
            // Closes at once, discarding changes; Revit only queues a posted command and runs it
            // after the API call returns.
            if (commandId.Command == PostableCommand.Close) active?.Close(false);
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        public string ToolTip { get; set; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tabName, string name)
        {
            TabName = tabName;
            Name = name;
        }

        public string TabName { get; }
        public string Name { get; }
        public List<PushButtonData> Buttons { get; } = new List<PushButtonData>();

        public void AddStackedItems(PushButtonData item1, PushButtonData item2, PushButtonData item3)
        {
            Buttons.AddRange(new[] { item1, item2, item3 });
        }

        public void AddSeparator() { }

        public void AddItem(PushButtonData itemData)
        {
            Buttons.Add(itemData);
        }
    }

    public class UIControlledApplication
    {
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            // A repeated tab name is added again here; Revit throws ArgumentException for it.
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName))
                throw new ArgumentException($"No tab {tabName}");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public static class TaskDialog
    {
        // Writes to standard error and returns at once, so nothing blocks on it.
        public static void Show(string title, string mainInstruction)
        {
            Console.Error.WriteLine($"{title}: {mainInstruction}");
        }
    }
}
