/*
 * Serves as the AutoCAD extension entry point. On load it adds a "Cerebro" ribbon tab whose
 * buttons run the Cerebro commands, creates a control on the loading thread for socket requests to
 * be marshalled onto, starts the listener thread and launches the Python process. The ribbon may
 * not exist yet at load time, so the tab is also built once the ribbon initializes and again after
 * each workspace change; IsLoaded stops duplicates. On unload it sends "stop" to the Python side
 * and ends the listen loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace iautocad
{
    public class Tentaculo : IExtensionApplication
    {
        // The thread that will be used to constantly listen for requests
        Thread listenThread;
        // Create a synchronization context for handling delegate when listening
        public static Control syncCtrl;


        /// <summary>
        /// syncCtrl is created before the listener thread starts, because ReadCallback uses it for
        /// every incoming request.
        /// </summary>
        void IExtensionApplication.Initialize()
        {
            Autodesk.Windows.ComponentManager.ItemInitialized += new EventHandler<RibbonItemEventArgs>(ManagerInitHook);
            BuildRibbonTab();
            // Create a context for the listening thread
            syncCtrl = new Control();
            // CreateControl creates the window handle on this thread, which Invoke and
            // InvokeRequired depend on. Without a handle, InvokeRequired is false and requests get
            // empty replies.
            syncCtrl.CreateControl();
            // Create a listening thread that will accept incoming commands for the target and execute them
            listenThread = new Thread(new ThreadStart(Server.StartListening));
            // The thread stays in StartListening until StopListening clears active and sets
            // allDone.
            listenThread.Start();
            // SendMessage also calls StartPython after any failed connection, so the process is
            // restarted on demand.
            Sender.StartPython();
        }

        void IExtensionApplication.Terminate()
        {
            // Sent through MessageFunction, so it goes out only if the check exchange succeeds.
            // The listener is stopped afterwards either way.
            Sender.MessageFunction("stop");
            Server.StopListening();
        }


        /// <summary>
        /// Removes itself once a ribbon exists, so the tab is built from the first initialized item
        /// that finds the ribbon. A new delegate for the same instance and method compares equal,
        /// so -= removes the original handler.
        /// </summary>
        private void ManagerInitHook(object sender, RibbonItemEventArgs e)
        {
            if (ComponentManager.Ribbon != null)
            {
                BuildRibbonTab();
                ComponentManager.ItemInitialized -= new EventHandler<RibbonItemEventArgs>(ManagerInitHook);
                return;
            }
        }

        private void BuildRibbonTab()
        {
            // The handler is removed before being added, so repeated builds leave exactly one
            // subscription.
            if (!IsLoaded())
            {
                CreateRibbonTab();
                Application.SystemVariableChanged -= AppSystemVariableChanged;
                Application.SystemVariableChanged += AppSystemVariableChanged;
                return;
            }
        }

        private void AppSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // After a workspace switch the tab may be missing; BuildRibbonTab adds it back only if
            // IsLoaded finds no match.
            if (e.Name.Equals("WSCURRENT"))
            {
                BuildRibbonTab();
            }
        }


        private bool IsLoaded()
        {
            bool loaded = false;
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon != null)
            {
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    // Both Id and Title must match for the tab to count as present.
                    if (tab.Id.Equals(GlobalVar.RIBBON_ID) && tab.Title.Equals(GlobalVar.TAB_TITLE))
                    {
                        loaded = true;
                        break;
                    }
                }
            }
            return loaded;
        }


        private void CreateRibbonTab()
        {
            try
            {
                // When Initialize runs before the ribbon exists, ribbon is null and Tabs.Add below
                // throws. The catch writes the message to the command line, and ManagerInitHook
                // builds the tab later.
                RibbonControl ribbon = ComponentManager.Ribbon;

                RibbonButton br1 = new RibbonButton();
                br1.Text = "Todo list";
                br1.Name = "Todo list";
                br1.ShowText = true;
                // Each button's CommandParameter is the group-qualified command name;
                // RibbonCommandHandler appends a space so the command is submitted.
                br1.CommandParameter = "Cerebro.Todolist";
                br1.CommandHandler = new RibbonCommandHandler();

                RibbonButton br2 = new RibbonButton();
                br2.Text = "Link/Embed";
                br2.Name = "Link/Embed";
                br2.ShowText = true;
                br2.CommandParameter = "Cerebro.Browser";
                br2.CommandHandler = new RibbonCommandHandler();

                RibbonButton br3 = new RibbonButton();
                br3.Text = "Save as version";
                br3.Name = "Save as version";
                br3.ShowText = true;
                br3.CommandParameter = "Cerebro.Createreport";
                br3.CommandHandler = new RibbonCommandHandler();

                RibbonButton br4 = new RibbonButton();
                br4.Text = "Publish";
                br4.Name = "Publish";
                br4.ShowText = true;
                br4.CommandParameter = "Cerebro.Publish";
                br4.CommandHandler = new RibbonCommandHandler();
                RibbonButton br5 = new RibbonButton();

                br5.Text = "Logout";
                br5.Name = "Logout";
                br5.ShowText = true;
                // Logout is the only Large button. It is added straight to the panel source after
                // the two row panels, so it stands as its own column.
                br5.Size = RibbonItemSize.Large;
                br5.CommandParameter = "Cerebro.Logout";
                br5.CommandHandler = new RibbonCommandHandler();

                RibbonButton br6 = new RibbonButton();
                br6.Text = "Settings";
                br6.Name = "Settings";
                br6.ShowText = true;
                br6.CommandParameter = "Cerebro.Settings";
                br6.CommandHandler = new RibbonCommandHandler();

                RibbonButton br7 = new RibbonButton();
                br7.Text = "About";
                br7.Name = "About";
                br7.ShowText = true;
                br7.CommandParameter = "Cerebro.About";
                br7.CommandHandler = new RibbonCommandHandler();

                RibbonRowPanel rrp1 = new RibbonRowPanel();

                rrp1.Items.Add(br1);
                rrp1.Items.Add(new RibbonRowBreak());
                rrp1.Items.Add(br2);
                rrp1.Items.Add(new RibbonRowBreak());
                rrp1.Items.Add(br6);


                rrp1.Items.Add(new RibbonRowBreak());
                

                RibbonRowPanel rrp2 = new RibbonRowPanel();

                rrp2.Items.Add(br3);
                rrp2.Items.Add(new RibbonRowBreak());
                rrp2.Items.Add(br4);
                rrp2.Items.Add(new RibbonRowBreak());
                rrp2.Items.Add(br7);

                rrp2.Items.Add(new RibbonRowBreak());
                

                Autodesk.Windows.RibbonPanelSource bsiSource = new Autodesk.Windows.RibbonPanelSource();
                bsiSource.Title = GlobalVar.RIBBON_TITLE;

                bsiSource.Items.Add(rrp1);
                bsiSource.Items.Add(rrp2);
                bsiSource.Items.Add(br5);

                RibbonPanel bsiPanel = new RibbonPanel();
                bsiPanel.Source = bsiSource;

                RibbonTab bsiRibbonTab = new RibbonTab();
                bsiRibbonTab.Title = GlobalVar.TAB_TITLE;
                bsiRibbonTab.Id = GlobalVar.RIBBON_ID;

                bsiRibbonTab.Panels.Add(bsiPanel);
                ribbon.Tabs.Add(bsiRibbonTab);

                // Refreshes the ribbon so the newly added tab is drawn.
                ribbon.UpdateLayout();
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(ex.Message);
            }
        }

        //RibbonCommandHandler
        private class RibbonCommandHandler : ICommand
        {
            /// <summary>
            /// Always true; CanExecuteChanged is never raised, so the buttons are always enabled.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                // Only a RibbonButton parameter is acted on; any other value is ignored.
                if (parameter is RibbonButton)
                {
                    RibbonButton b = parameter as RibbonButton;
                    // The trailing space ends the command name, as Enter would. The string is
                    // queued on the active document, with the document activated and the command
                    // echoed.
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute((string)b.CommandParameter + " ", true, false, true);
                }
            }

        }


    }
}
