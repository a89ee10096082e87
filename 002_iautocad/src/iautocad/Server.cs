/*
 * Runs a local TCP listener on SERVER_PORT that takes JSON commands from the external process and
 * carries them out in AutoCAD. StartListening loops on its own thread, posting one asynchronous
 * accept at a time and waiting on allDone. Each connection is read into a StateObject until no
 * more bytes are waiting. The text is then passed to HandleMessage on the thread that owns
 * Tentaculo.syncCtrl, where HandleData dispatches on the function name. The JSON reply is sent
 * back and the socket is closed, so each connection carries one request and one response.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.IO;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;


namespace iautocad
{
    /// <summary>
    /// State for one connection, carried through the asynchronous receive callbacks. ReceivedText
    /// collects the 1024-byte chunks until the message is treated as complete.
    /// </summary>
    public class StateObject
    {
        // Client  socket.  
        public Socket workSocket = null;
        // Size of receive buffer.  
        public const int BufferSize = 1024;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        // Received data string.  
        public StringBuilder ReceivedText = new StringBuilder();
    }

    internal class Server
    {

        /// <summary>
        /// Set by AcceptCallback or StopListening to release the listen loop. It is reset before
        /// each BeginAccept, so WaitOne blocks until that accept has fired.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Cleared only by StopListening; the listen thread reads it once per loop pass.
        /// </summary>
        private static bool active = true;


        public Server()
        {
        }

        public static void StartListening()
        {
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(GlobalVar.SERVER_IP), GlobalVar.SERVER_PORT);
            Socket listener = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(localEndPoint);
                // With a backlog of 1, only one connection can queue while the loop is between
                // accepts.
                listener.Listen(1);

                while (active)
                {
                    allDone.Reset();
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                    allDone.WaitOne();
                }
                // Reached after StopListening. Closing the listener fires the pending accept,
                // whose EndAccept then throws ObjectDisposedException; AcceptCallback ignores that
                // exception.
                listener.Close();
            }
            catch (Exception ex)
            {
                // A failed Bind, such as a port already in use, ends listening for the whole
                // session.
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
        }

        public static void StopListening()
        {
            active = false;
            allDone.Set();
        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            // Signals first, so the listen loop can post the next accept while this connection is
            // still being read.
            allDone.Set();
            try
            {
                // Get the socket that handles the client request  
                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);

                // Create the state object.  
                StateObject state = new StateObject();
                state.workSocket = handler;
                // Starts the read chain; ReadCallback either posts further receives or handles the
                // message.
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public static void ReadCallback(IAsyncResult ar)
        {
            string content = string.Empty;

            // Retrieve the state object and the handler socket  
            // from the asynchronous state object.  
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket; a reset connection reads nothing.   
            int read = 0;
            try
            {
                read = handler.EndReceive(ar);
            }
            catch (SocketException)
            {
            }

            // Data was read from the client socket.  
            if (read > 0)
            {
                state.ReceivedText.Append(Encoding.UTF8.GetString(state.buffer, 0, read));

                // The message counts as complete once no more bytes are already buffered on the
                // socket. Otherwise the chunk stays in ReceivedText and another receive is posted.
                if (handler.Available < 1)
                {
                    try
                    {
                        // Invoke runs HandleMessage on the thread that created syncCtrl and blocks
                        // this callback until it returns, because document calls are made on that
                        // thread. When InvokeRequired is false, content stays empty and an empty
                        // reply is sent.
                        if (Tentaculo.syncCtrl.InvokeRequired)
                        {
                            content = Tentaculo.syncCtrl.Invoke(new Func<string>(() =>
                            {
                                return HandleMessage(state.ReceivedText.ToString());
                            })).ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
                    }
                    // Runs even when handling failed, so the client always gets a reply, possibly
                    // empty, and its read loop ends when SendCallback closes the socket.
                    Send(handler, content);

                }
                else
                {
                    handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
                }
            }
            else
            {
                // Zero bytes means the client closed or EndReceive threw; nothing is sent back.
                handler.Close();
            }
        }

        /// <summary>
        /// Carries out one command and builds a reply that echoes the function name. args stays
        /// null for commands with no result. An exception shows a dialog, and the partly filled
        /// reply is still returned. For example, a failed screenshot or save_file reports false in
        /// args[0].
        /// </summary>
        private static MessageObject HandleData(MessageObject data)
        {
            MessageObject msg = new MessageObject();
            msg.function = data.function;
            try
            {
                Document doc;
                DocumentCollection docs = Application.DocumentManager;
                // Null when no drawing is open; commands that use doc then fail into the catch
                // below.
                doc = docs.MdiActiveDocument;
                switch (data.function)
                {
                    case "check":
                        msg.args = new object[1];
                        // Only the major version is compared, so a different minor version is
                        // still accepted.
                        if (data.versionMajor == GlobalVar.VERSION_MAJOR)
                        {
                            msg.args[0] = "OK";
                        }
                        else
                        {
                            msg.args[0] = "Incompatible protocol version";
                        }
                        break;
                    case "open_file":
                        // args[0] is the drawing path; false opens it for writing rather than
                        // read-only.
                        docs.Open(data.args[0].ToString(), false);
                        break;
                    case "close_file":
                        // Discards unsaved changes without asking; save_query is the request that
                        // prompts the user.
                        doc.CloseAndDiscard();
                        break;
                    case "create_file":
                        // Creates a drawing from the acad.dwt template and makes it active. It is
                        // saved right away under the requested path, in the AC1032 format that
                        // every save here uses.
                        Document acDoc = docs.Add("acad.dwt");
                        docs.MdiActiveDocument = acDoc;
                        acDoc.Database.SaveAs(data.args[0].ToString(), true, DwgVersion.AC1032, acDoc.Database.SecurityParameters);
                        break;
                    case "file_name":
                        msg.args = new object[1];
                        msg.args[0] = docs.MdiActiveDocument.Name;
                        break;
                    case "screenshot":
                        msg.args = new object[1];
                        // args[0] is set to false before the work, so a failure in
                        // CapturePreviewImage or Save returns false through the catch. On success,
                        // an 800×600 PNG is written to the path in args[0].
                        msg.args[0] = false;
                        doc.CapturePreviewImage(800, 600).Save(data.args[0].ToString(), ImageFormat.Png);
                        msg.args[0] = true;
                        break;
                    case "save_query":
                        msg.args = new object[1];
                        msg.args[0] = false;
                        // A DBMOD value of 0 means no unsaved changes; the reply then stays false
                        // and no dialog appears. Yes saves over doc.Name, and No continues without
                        // saving. The reply is true only for Cancel, which tells the caller to
                        // stop.
                        if (Convert.ToInt16(Application.GetSystemVariable("DBMOD")) != 0) 
                        { 
                            DialogResult d = MessageBox.Show("Do you wish to save this drawing?", "Save Drawing", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                            if (d == DialogResult.Yes)
                            {
                                doc.Database.SaveAs(doc.Name, true, DwgVersion.AC1032, doc.Database.SecurityParameters);
                            }
                            msg.args[0] = (d == DialogResult.Cancel);
                        
                        }
                        break;
                    case "save_file":
                        msg.args = new object[1];
                        msg.args[0] = false;
                        // Saves to the path in args[0], not doc.Name, so the drawing can be
                        // written anywhere. args[0] becomes true only after SaveAs returns.
                        doc.Database.SaveAs(data.args[0].ToString(), true, DwgVersion.AC1032, doc.Database.SecurityParameters);
                        msg.args[0] = true;
                        break;
                    case "import_file":
                        // The request runs outside any command, so the document is locked before
                        // its database is changed. The transaction is disposed before the lock is
                        // released.
                        using (doc.LockDocument())
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            string xrefPath = data.args[0].ToString();
                            // The xref block is named after the file name without its extension;
                            // for example, "plans\site.dwg" becomes "site". A reference to it is
                            // then inserted at the origin of the current space.
                            ObjectId xrefId = doc.Database.AttachXref(xrefPath, Path.GetFileNameWithoutExtension(xrefPath));
                            BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                            BlockReference xref = new BlockReference(Point3d.Origin, xrefId);
                            space.AppendEntity(xref);
                            tr.AddNewlyCreatedDBObject(xref, true);
                            // Without Commit, disposing the transaction aborts it and the inserted
                            // reference is rolled back.
                            tr.Commit();
                        }
                        break;
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
            return msg;
        }

        /// <summary>
        /// Takes JSON text and returns JSON text. A deserialization failure shows a dialog and
        /// returns "", and ReadCallback still sends that back.
        /// </summary>
        private static string HandleMessage(string message)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string rsp = String.Empty;
            try
            {
                MessageObject msg = serializer.Deserialize<MessageObject>(message);
                rsp = serializer.Serialize(HandleData(msg));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
            return rsp;
        }

        private static void Send(Socket handler, string data)
        {
            // Convert the string data to byte data using UTF-8 encoding.  
            byte[] byteData = Encoding.UTF8.GetBytes(data);

            // Begin sending the data to the remote device.  
            handler.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
                new AsyncCallback(SendCallback), handler);
        }

        /// <summary>
        /// Shutting down and closing after the single reply is what ends the receive loop in
        /// Sender.SendMessage.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                handler.EndSend(ar);

                // Close conn
                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
        }
    }
}
