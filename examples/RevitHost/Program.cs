// Example host standing in for Revit's main window: it does Revit's part and no more.
// It reads Tentaculo.addin beside it, starts the add-in it names, shows the ribbon
// buttons it was given and runs their commands as Revit does; closing it shuts the add-in down.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainWindow());
        }
    }

    class MainWindow : Form
    {
        readonly UIControlledApplication controlled = new UIControlledApplication();
        /// <summary>
        /// This application starts with no document open, so ActiveUIDocument is null until a
        /// command opens one.
        /// </summary>
        readonly UIApplication ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application("2024"));
        IExternalApplication addin;

        public MainWindow()
        {
            Text = "Revit host";
            Width = 760;
            Height = 160;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Exactly one AddIn entry of Type "Application" is allowed; Single throws on none or
            // several, and command entries are skipped.
            XElement manifest = XDocument.Load(Path.Combine(folder, "Tentaculo.addin")).Root
                .Elements("AddIn").Single(a => (string)a.Attribute("Type") == "Application");
            // The manifest's assembly path is taken relative to the host's folder.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)manifest.Element("Assembly")));
            // Assembly.CreateInstance gives null when FullClassName names no type in the assembly.
            addin = (IExternalApplication)assembly.CreateInstance((string)manifest.Element("FullClassName"));
            addin.OnStartup(controlled);

            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Panels are read once, after startup; panels made later get no buttons.
            foreach (RibbonPanel panel in controlled.Panels)
            {
                ribbon.Controls.Add(new Label { Text = $"{panel.TabName} / {panel.Name}:", AutoSize = true });
                foreach (PushButtonData data in panel.Buttons)
                {
                    var button = new Button { Text = data.Text, AutoSize = true };
                    button.Click += (sender, args) => Press(data);
                    ribbon.Controls.Add(button);
                }
            }
            Controls.Add(ribbon);
        }

        // As Revit does: checks availability, then creates the command and executes it.
        void Press(PushButtonData data)
        {
            Assembly assembly = Assembly.LoadFrom(data.AssemblyName);
            // A button with no availability class is enabled only while a document is active.
            bool available = data.AvailabilityClassName == null
                ? ui.ActiveUIDocument != null
                : ((IExternalCommandAvailability)assembly.CreateInstance(data.AvailabilityClassName))
                    .IsCommandAvailable(ui, new CategorySet());
            if (!available)
            {
                MessageBox.Show($"{data.Text} is not available now: no document is open.", Text);
                return;
            }
            // The command fills message only to explain a failure; it is shown only when Execute
            // returns Failed.
            string message = "";
            var command = (IExternalCommand)assembly.CreateInstance(data.ClassName);
            if (command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet()) == Result.Failed)
                MessageBox.Show(message, Text);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Null when startup failed before the add-in was created.
            addin?.OnShutdown(controlled);
            base.OnFormClosed(e);
        }
    }
}
