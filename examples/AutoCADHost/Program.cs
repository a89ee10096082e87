// Example host standing in for AutoCAD's main window: it does AutoCAD's part and no more.
// With its one new drawing open and its ribbon up, it loads iautocad.dll as NETLOAD does,
// shows the ribbon's buttons and a command line; closing it terminates the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new MainWindow());
        }
    }

    class MainWindow : Form
    {
        IExtensionApplication plugin;

        public MainWindow()
        {
            Text = "AutoCAD host";
            Width = 760;
            Height = 180;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The ribbon comes up first, so ComponentManager.Ribbon is not null while the plug-in
            // initializes.
            ComponentManager.ShowRibbon();
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iautocad.dll"));
            // Single throws unless iautocad.dll holds exactly one IExtensionApplication type.
            plugin = (IExtensionApplication)Activator.CreateInstance(
                assembly.GetTypes().Single(t => typeof(IExtensionApplication).IsAssignableFrom(t)));
            plugin.Initialize();

            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Tabs are read once, after Initialize; a tab added later gets no buttons here.
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                ribbon.Controls.Add(new Label { Text = tab.Title + ":", AutoSize = true });
                foreach (RibbonButton item in Buttons(tab.Panels.SelectMany(p => p.Source.Items)))
                {
                    var button = new Button { Text = item.Text, AutoSize = true };
                    // Each handler gets its own button as the command parameter, as a ribbon click
                    // does.
                    button.Click += (sender, args) => item.CommandHandler.Execute(item);
                    ribbon.Controls.Add(button);
                }
            }
            var commandLine = new TextBox { Dock = DockStyle.Bottom };
            commandLine.KeyDown += (sender, args) =>
            {
                if (args.KeyCode != Keys.Enter) return;
                // The trailing space ends the command as Enter does at the command line; with no
                // active drawing nothing runs.
                AcadApplication.DocumentManager.MdiActiveDocument?.SendStringToExecute(commandLine.Text + " ", true, false, true);
                commandLine.Clear();
            };
            Controls.Add(ribbon);
            Controls.Add(commandLine);
        }

        /// <summary>
        /// Row panels are flattened at any depth; row breaks and other items give no button.
        /// </summary>
        static IEnumerable<RibbonButton> Buttons(IEnumerable<RibbonItem> items) =>
            items.SelectMany(i => i is RibbonRowPanel row ? Buttons(row.Items) : i is RibbonButton b ? new[] { b } : new RibbonButton[0]);

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Null when loading failed before the plug-in was created.
            plugin?.Terminate();
            base.OnFormClosed(e);
        }
    }
}
