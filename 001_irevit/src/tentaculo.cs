using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace irevit
{
    #region Commands

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdTodolist : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            // HandleData reads this static, and only the commands assign it, so each command
            // refreshes it before talking to the Python server.
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_todolist");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdBrowser : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_browser");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdReport : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_createreport");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdPublish : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_publish");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdLogout : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_logout");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdSettings : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_settings");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdAbout : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData revit,
            ref string message,
            ElementSet elements)
        {
            Tentaculo.uiApp = revit.Application;

            try
            {
                Sender.MessageFunction("menu_about");
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }

            return Result.Succeeded;
        }
    }

    #endregion

    #region Sender

    internal class Sender
    {
        public static void StartPython()
        {
            try
            {
                using (Process pythonProc = new Process())
                {
                    // Only the user-level variable is read; a value set only for the process or
                    // the machine is not seen.
                    string startDirectory = Environment.GetEnvironmentVariable(
                        variable: "CTENTACULO_LOCATION",
                        target: EnvironmentVariableTarget.User);

                    if (startDirectory == null)
                    {
                        throw new ArgumentException(
                            "CTENTACULO_LOCATION environment variable is not set");
                    }

                    // pythonw runs the script without a console window. Disposing the Process
                    // releases the handle but leaves the server running.
                    pythonProc.StartInfo.FileName = "pythonw";
                    pythonProc.StartInfo.WorkingDirectory =
                        Path.Combine(startDirectory, "tentaculo");
                    // The Python server is told which port to listen on; it must match CLIENT_PORT
                    // used by SendMessage.
                    pythonProc.StartInfo.Arguments =
                         $"server.py {GlobalVar.CLIENT_PORT} revit";

                    pythonProc.Start();
                }
            }
            catch (Exception e)
            {
                TaskDialog.Show("Tentaculo", e.Message);
            }
        }

        public static void MessageFunction(string name)
        {
            // The named function is only sent after a "check" round trip answers OK, and the reply
            // to the function itself is discarded. Each call therefore opens two connections.
            if (MessageCheck())
            {
                SendData(new MessageObject { function = name });
            }
        }

        public static bool MessageCheck()
        {
            bool ok = false;

            MessageObject sendData = new MessageObject
            {
                function = "check",
            };

            try
            {
                MessageObject receiveData = SendData(data: sendData);

                // True only for a non-null args whose first entry is "OK"; transport errors have
                // already been shown by SendData or SendMessage.
                if ((receiveData.args != null) &&
                    (receiveData.args[0].ToString() == "OK"))
                {
                    ok = true;
                }
            }
            catch (Exception e)
            {
                TaskDialog.Show("Tentaculo", e.Message);
            }

            return ok;
        }

        //--------------------------------------------------------------
        //Private methods
        //--------------------------------------------------------------
        private static MessageObject SendData(MessageObject data)
        {
            MessageObject receiveData = new MessageObject();
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            string serializedData = serializer.Serialize(data);

            try
            {
                string serializedResult = SendMessage(serializedData);

                // An empty reply leaves receiveData with args null, which MessageCheck reads as
                // not OK.
                if (serializedResult.Length > 0)
                {
                    receiveData = serializer.Deserialize<MessageObject>(serializedResult);
                }
            }
            catch (Exception e)
            {
                TaskDialog.Show("Tentaculo", e.Message);
            }

            return receiveData;
        }

        private static string SendMessage(string message)
        {
            IPEndPoint endPoint = new IPEndPoint(
                IPAddress.Parse(GlobalVar.SERVER_IP),
                port: GlobalVar.CLIENT_PORT
            );

            Socket socket = new Socket(
                    addressFamily: AddressFamily.InterNetwork,
                    socketType: SocketType.Stream,
                    protocolType: ProtocolType.Tcp
            );

            string result = "";

            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(message);

                socket.Connect(endPoint);
                socket.Send(buffer);

                buffer = new byte[1024];
                StringBuilder myCompleteMessage = new StringBuilder();
                int numberOfBytesReceived = 0;

                // Reads until the peer closes the connection and Receive returns 0, so the reply
                // is only complete once the Python side closes its end.
                do
                {
                    numberOfBytesReceived = socket.Receive(
                        buffer: buffer,
                        size: buffer.Length,
                        socketFlags: SocketFlags.None);
                    myCompleteMessage.Append(
                        Encoding.UTF8.GetString(buffer, 0, numberOfBytesReceived));
                }
                while (numberOfBytesReceived > 0);

                result = myCompleteMessage.ToString();

                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            catch (Exception e)
            {
                socket.Close();
                // On any socket failure the Python server is started again and an empty string is
                // returned, which SendData turns into an empty MessageObject.
                StartPython();
                TaskDialog.Show("Tentaculo", e.Message);
            }

            return result;
        }
    }

    #endregion

    #region Server

    public class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
    }

    internal class Server
    {
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        private static bool active = true;

        public Server()
        {
        }

        /// <summary>
        /// Runs on listenThread until StopListening. Binds to loopback only, so the Python process
        /// must run on this machine.
        /// </summary>
        public static void StartListening()
        {
            // Bind the socket to the local endpoint and listen for incoming connections.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, GlobalVar.SERVER_PORT);

            Socket listener = new Socket(
                socketType: SocketType.Stream,
                protocolType: ProtocolType.Tcp
            );

            try
            {
                listener.Bind(endPoint);
                // Backlog of 1; connections are taken one accept at a time.
                listener.Listen(1);

                while (active)
                {
                    allDone.Reset();

                    listener.BeginAccept(
                        callback: new AsyncCallback(AcceptCallback),
                        state: listener);

                    // Only one accept is pending at a time: AcceptCallback sets allDone, releasing
                    // this wait so the next BeginAccept is posted.
                    allDone.WaitOne();
                }

                listener.Close();
            }
            catch (Exception e)
            {
                TaskDialog.Show("Tentaculo", e.Message);
            }
        }

        public static void StopListening()
        {
            active = false;
            // Setting allDone releases the wait so the loop sees active false and closes the
            // listener; the pending accept then completes with ObjectDisposedException.
            allDone.Set();
        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.
            allDone.Set();

            try
            {
                // Get the socket that handles the client request.
                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);

                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = handler;

                handler.BeginReceive(
                    buffer: state.buffer,
                    offset: 0,
                    size: StateObject.BufferSize,
                    socketFlags: SocketFlags.None,
                    callback: new AsyncCallback(ReadCallback),
                    state: state);
            }
            catch (ObjectDisposedException)
            {
                // The listener was closed while we were waiting for another connection.
                // Safe to ignore.
            }
        }

        public static void ReadCallback(IAsyncResult ar)
        {
            string readMessage = string.Empty;

            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket; a reset connection reads nothing.
            int bytesRead = 0;
            try
            {
                bytesRead = handler.EndReceive(ar);
            }
            catch (SocketException)
            {
            }

            // The request is treated as complete once a read leaves no bytes pending on the
            // socket; until then each 1024-byte chunk is appended to state.sb and another receive
            // is posted.
            if (bytesRead > 0)
            {
                state.sb.Append(
                    Encoding.UTF8.GetString(state.buffer, 0, bytesRead));

                // If no more data is waiting, handle the message;
                // otherwise read more data.
                if (handler.Available < 1)
                {
                    // Revit API calls are only valid on Revit's main thread, so HandleMessage is
                    // marshalled through syncCtrl, whose handle was created during OnStartup on
                    // that thread.
                    if (Tentaculo.syncCtrl.InvokeRequired)
                    {
                        readMessage =
                            Tentaculo.syncCtrl.Invoke(
                            new Func<string>(
                                () => HandleMessage(state.sb.ToString())))
                            .ToString();
                    }

                    Send(handler, readMessage);
                }
                else
                {
                    // Not all data received. Get more.
                    handler.BeginReceive(
                        buffer: state.buffer,
                        offset: 0,
                        size: StateObject.BufferSize,
                        socketFlags: SocketFlags.None,
                        callback: new AsyncCallback(ReadCallback),
                        state: state);
                }
            }
            else
            {
                // Zero bytes or a reset connection means the client has gone, so the socket is
                // closed without a reply.
                handler.Close();
            }
        }

        //--------------------------------------------------------------
        //Private methods
        //--------------------------------------------------------------
        private static MessageObject HandleData(MessageObject data)
        {
            MessageObject result = new MessageObject()
            {
                function = data.function
            };

            try
            {
                var saveOpts = new SaveAsOptions()
                {
                    OverwriteExistingFile = true,
                };

                // doc is null when no project is open; every case that uses it checks first, while
                // open_file and create_file do not need it.
                var doc = Tentaculo.uiApp.ActiveUIDocument?.Document;
                switch (data.function)
                {
                    case "check":
                        // The replies to check, file_name, screenshot, save_query and save_file
                        // always hold exactly one arg; other functions reply with args null.
                        result.args = new object[] { null };
                        // Only the major version must match; versionMinor is carried but never
                        // compared. A request without versionMajor keeps the field initializer
                        // value and so passes.
                        if (data.versionMajor == GlobalVar.VERSION_MAJOR)
                        {
                            result.args[0] = "OK";
                        }
                        else
                        {
                            result.args[0] = "Incompatible protocol version";
                        }
                        break;
                    case "open_file":
                        Tentaculo.uiApp.OpenAndActivateDocument(
                            data.args[0].ToString());
                        break;
                    case "close_file":
                        if (doc != null)
                        {
                            // From 2019 on, the close is posted as a UI command, which runs after
                            // this handler returns. Older versions cannot close the active
                            // document through the API, so a blank project is saved to the temp
                            // folder as untitled.rvt and activated first, letting doc be closed
                            // with its changes saved.
                            if (int.Parse(Tentaculo.uiApp.Application.VersionNumber) > 2018)
                            {
                                RevitCommandId closeCmdId;

                                //ID_FILE_CLOSE
                                closeCmdId = RevitCommandId.LookupPostableCommandId(PostableCommand.Close);
                                Tentaculo.uiApp.PostCommand(closeCmdId);
                            }
                            else
                            {
                                // OverwriteExistingFile in saveOpts is needed here because the
                                // same untitled.rvt in the temp folder is written on every close.
                                Document dummyDoc = Tentaculo.uiApp.Application.NewProjectDocument(
                                    unitSystem: UnitSystem.Imperial);

                                dummyDoc.SaveAs(
                                    pathName: Path.Combine(
                                        path1: Path.GetTempPath(), "untitled.rvt"),
                                    options: saveOpts);

                                Tentaculo.uiApp.OpenAndActivateDocument(
                                    dummyDoc.PathName);

                                doc.Close(true);
                            }
                        }
                        break;
                    case "create_file":
                        var createDoc = Tentaculo.uiApp.Application.NewProjectDocument(
                            unitSystem: UnitSystem.Imperial);

                        createDoc.SaveAs(
                            pathName: data.args[0].ToString(),
                            options: saveOpts);

                        Tentaculo.uiApp.OpenAndActivateDocument(
                            pathName: data.args[0].ToString());
                        break;
                    case "file_name":
                        result.args = new object[] { null };
                        result.args[0] = (doc != null) ? doc.PathName : "";
                        break;
                    case "screenshot":
                        result.args = new object[] { null };
                        result.args[0] = false;

                        if (doc != null)
                        {
                            // result stays false when no document is open or the export throws.
                            var imgOptions = new ImageExportOptions
                            {
                                ZoomType = ZoomFitType.FitToPage,
                                PixelSize = 1024,
                                FilePath = data.args[0].ToString(),
                                FitDirection = FitDirectionType.Horizontal,
                                HLRandWFViewsFileType = ImageFileType.PNG,
                                ShadowViewsFileType = ImageFileType.PNG,
                                ImageResolution = ImageResolution.DPI_300,
                            };

                            doc.ExportImage(imgOptions);
                            result.args[0] = true;
                        }
                        break;
                    case "save_query":
                        result.args = new object[] { null };
                        result.args[0] = false;

                        if (doc?.IsModified == true)  //asks to save if has changes
                        {
                            var dialogResult = MessageBox.Show(
                                text: "Do you wish to save this drawing?",
                                caption: "Save Drawing",
                                buttons: MessageBoxButtons.YesNoCancel,
                                icon: MessageBoxIcon.Question);

                            if (dialogResult == DialogResult.Yes)
                            {
                                doc.Save();
                            }
                            // True only when the user cancels; no changes, Yes or No all return
                            // false, so the caller should abort only on true.
                            result.args[0] = (dialogResult == DialogResult.Cancel);
                        }
                        break;
                    case "save_file":
                        result.args = new object[] { null };
                        result.args[0] = false;

                        if (doc != null)
                        {
                            doc.SaveAs(
                                pathName: data.args[0].ToString(),
                                options: saveOpts);

                            result.args[0] = true;
                        }
                        break;
                    case "import_file":
                        if (doc != null)
                        using (Transaction transaction = new Transaction(doc, "Link file"))
                        {
                            // Link creation changes the model and needs an open transaction; if an
                            // exception skips Commit, disposing the transaction rolls the link
                            // back.
                            transaction.Start();

                            ModelPath modelPath =
                                ModelPathUtils.ConvertUserVisiblePathToModelPath(
                                    data.args[0].ToString());

                            RevitLinkOptions importOption =
                                new RevitLinkOptions(isAttached: false);

                            LinkLoadResult linkResult =
                                RevitLinkType.Create(doc, modelPath, importOption);

                            // RevitLinkType.Create only adds the link type; an instance has to be
                            // placed for the link to appear in the model.
                            RevitLinkInstance.Create(doc, linkResult.ElementId);

                            transaction.Commit();
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // The error is shown in Revit and the partly filled result is still returned, so
                // the sender gets a reply instead of a dropped connection.
                TaskDialog.Show("Tentaculo", $"Error in {data.function} : {e.Message}");
            }

            return result;
        }

        private static string HandleMessage(string message)
        {
            JavaScriptSerializer serializer =
                new JavaScriptSerializer();

            string serializedResult = string.Empty;

            try
            {
                MessageObject receiveData = serializer.Deserialize<MessageObject>(message);

                serializedResult = serializer.Serialize(HandleData(receiveData));
            }
            catch (Exception e)
            {
                TaskDialog.Show("Tentaculo", e.Message);
            }

            return serializedResult;
        }

        private static void Send(Socket handler, string data)
        {
            // Convert the string data to byte data using UTF-8 encoding.
            byte[] byteData = Encoding.UTF8.GetBytes(data);

            // Begin sending the data to the remote device.
            handler.BeginSend(
                buffer: byteData,
                offset: 0,
                size: byteData.Length,
                socketFlags: SocketFlags.None,
                callback: new AsyncCallback(SendCallback),
                state: handler);
        }

        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                handler.EndSend(ar);

                // Shutting down and closing after the reply is what ends the receive loop in
                // Sender.SendMessage, whose Receive then returns 0. Each connection carries
                // exactly one request and one reply.
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();
            }
            catch (Exception e)
            {
                TaskDialog.Show("Tentaculo", e.Message);
            }
        }
    }

    #endregion

    #region Classes

    public class MessageObject
    {
        public string function;
        public object[] args;
        /// <summary>
        /// Defaults come from GlobalVar so each outgoing message carries this side's version
        /// without setting it.
        /// </summary>
        public int versionMajor = GlobalVar.VERSION_MAJOR;
        public int versionMinor = GlobalVar.VERSION_MINOR;
    }

    #endregion

    #region Tentaculo

    public class Availability : IExternalCommandAvailability
    {
        /// <summary>
        /// Always true, so buttons that name this class stay enabled even with no document open;
        /// buttonReport names no availability class and follows Revit's default.
        /// </summary>
        public bool IsCommandAvailable(
            UIApplication applicationData,
            CategorySet selectedCategories)
        {
            return true;
        }
    }

    public static class GlobalVar
    {
        public const string SERVER_IP = "127.0.0.1";
        /// <summary>
        /// Port this add-in listens on for requests from the Python server.
        /// </summary>
        public const int SERVER_PORT = 11001;
        /// <summary>
        /// Port the Python server listens on; passed to server.py at startup.
        /// </summary>
        public const int CLIENT_PORT = 11000;
        public const int VERSION_MAJOR = 1;
        public const int VERSION_MINOR = 1;

        public const string RIBBON_ID = "cerebro_tentaculo";
        public const string RIBBON_TITLE = "Tentaculo";
        public const string TAB_TITLE = "Cerebro";
    }

    public class Tentaculo : IExternalApplication
    {
        public static UIApplication uiApp;
        public static Control syncCtrl;

        Thread listenThread;

        public Result OnStartup(UIControlledApplication application)
        {
            BuildRibbonTab(application);

            // CreateControl forces the window handle now, on Revit's main thread, so that
            // InvokeRequired and Invoke work from the listener thread later.
            syncCtrl = new Control();
            syncCtrl.CreateControl();

            // A new thread is foreground by default, so the process keeps it alive until
            // StopListening ends the accept loop.
            listenThread = new Thread(Server.StartListening);
            listenThread.Start();

            Sender.StartPython();

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // The stop request goes to the Python server before this side stops listening, and
            // like every message it is preceded by a check round trip.
            Sender.MessageFunction("stop");
            Server.StopListening();

            return Result.Succeeded;
        }

        private void BuildRibbonTab(
            UIControlledApplication application)
        {
            application.CreateRibbonTab(GlobalVar.TAB_TITLE);
            string path = Assembly.GetExecutingAssembly().Location;

            PushButtonData buttonTodolist = new PushButtonData(
                name: "menu_todolist",
                text: "Todo list",
                assemblyName: path,
                className: "irevit.CmdTodolist")
            {
                AvailabilityClassName = "irevit.Availability",
                ToolTip = "Open todo list",
            };

            PushButtonData buttonBrowser = new PushButtonData(
                name: "menu_browser",
                text: "Link/Embed",
                assemblyName: path,
                className: "irevit.CmdBrowser")
            {
                AvailabilityClassName = "irevit.Availability",
                ToolTip = "Open task browser"
            };

            PushButtonData buttonReport = new PushButtonData(
                name: "menu_createreport",
                text: "Save as version",
                assemblyName: path,
                className: "irevit.CmdReport")
            {
                ToolTip = "Save as version"
            };

            PushButtonData buttonPublish = new PushButtonData(
                name: "menu_publish",
                text: "Publish",
                assemblyName: path,
                className: "irevit.CmdPublish")
            {
                ToolTip = "Publish"
            };

            PushButtonData buttonLogout = new PushButtonData(
                name: "menu_logout",
                text: "Logout",
                assemblyName: path,
                className: "irevit.CmdLogout")
            {
                AvailabilityClassName = "irevit.Availability",
                ToolTip = "Logout"
            };

            PushButtonData buttonConfig = new PushButtonData(
                name: "menu_settings",
                text: "Settings",
                assemblyName: path,
                className: "irevit.CmdSettings")
            {
                AvailabilityClassName = "irevit.Availability",
                ToolTip = "Settings"
            };

            PushButtonData buttonAbout = new PushButtonData(
                name: "menu_about",
                text: "About",
                assemblyName: path,
                className: "irevit.CmdAbout")
            {
                AvailabilityClassName = "irevit.Availability",
                ToolTip = "About Cerebro Tentaculo"
            };

            RibbonPanel ribbonPanel = application.CreateRibbonPanel(
                tabName: GlobalVar.TAB_TITLE,
                panelName: GlobalVar.RIBBON_TITLE);

            ribbonPanel.AddStackedItems(
                buttonTodolist,
                buttonBrowser,
                buttonConfig);

            ribbonPanel.AddSeparator();

            ribbonPanel.AddStackedItems(
                buttonReport,
                buttonPublish,
                buttonAbout);

            ribbonPanel.AddSeparator();
            ribbonPanel.AddItem(buttonLogout);
        }
    }

    #endregion
}
