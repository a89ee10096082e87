/*
 * Sends requests to the external Python process. Each request is serialized to JSON, sent over a
 * new TCP connection to the local CLIENT_PORT, and the reply is read until the peer closes.
 * MessageFunction runs a "check" exchange before each command, so one command uses two
 * connections. When a connection fails, SendMessage launches the Python process and returns "",
 * which callers receive as a blank MessageObject. Each level catches its own exceptions and shows
 * them in a message box.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace iautocad
{
    internal class Sender
    {
        public static void StartPython()
        {
            try
            {
                using (Process pythonServer = new System.Diagnostics.Process())
                {
                    // Reads only the user-level variable, so a value set for the process or the
                    // machine is not seen. A missing variable becomes an exception shown in the
                    // dialog below.
                    string tentaculo_location = System.Environment.GetEnvironmentVariable("CTENTACULO_LOCATION", System.EnvironmentVariableTarget.User);
                    if (tentaculo_location == null)
                    {
                        throw new ArgumentException("CTENTACULO_LOCATION environment variable is not set");
                    }
                    else
                    {
                        // pythonw is resolved from PATH. The script gets CLIENT_PORT, the same
                        // port SendMessage connects to, plus "autocad". Disposing the Process
                        // releases only the handle; the started process keeps running.
                        pythonServer.StartInfo.FileName = "pythonw";
                        pythonServer.StartInfo.WorkingDirectory = System.IO.Path.Combine(tentaculo_location, "tentaculo");
                        pythonServer.StartInfo.Arguments = $"server.py {GlobalVar.CLIENT_PORT} autocad";
                        pythonServer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }

        }

        public static void MessageFunction(string name)
        {
            if (MessageCheck())
            {
                MessageObject msg = new MessageObject() { function = name };
                SendData(msg);
            }
        }

        public static bool MessageCheck()
        {
            bool ret = false;
            MessageObject msg = new MessageObject() { function = "check" };
            try
            {
                MessageObject rsp = SendData(msg);
                // A failed send yields a blank MessageObject with null args, so the result stays
                // false. A version mismatch reply puts a different string in args[0], which also
                // gives false.
                if (rsp.args != null)
                {
                    if (rsp.args[0].ToString() == "OK")
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
            return ret;
        }

        private static MessageObject SendData(MessageObject data)
        {
            MessageObject response = new MessageObject();
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string message = serializer.Serialize(data);
            try
            {
                string rsp = SendMessage(message);
                // An empty reply comes from a failed connection or from a server that wrote
                // nothing. Deserializing is skipped and the blank MessageObject created above is
                // returned.
                if (rsp.Length > 0)
                {
                    response = serializer.Deserialize<MessageObject>(rsp);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
            return response;
        }

        private static string SendMessage(string message)
        {
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(GlobalVar.SERVER_IP), GlobalVar.CLIENT_PORT);
            Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            string rspData = "";
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(message);

                sender.Connect(remoteEP);
                sender.Send(buffer);

                buffer = new byte[1024];
                StringBuilder response = new StringBuilder();
                int read = 0;
                // The loop ends only when Receive returns 0, meaning the server has closed its
                // side. Server.SendCallback closes the connection after its single reply, which
                // ends this loop.
                do
                {
                    read = sender.Receive(buffer, buffer.Length, SocketFlags.None);
                    response.Append(Encoding.UTF8.GetString(buffer, 0, read));
                }
                while (read > 0);
                rspData = response.ToString();
                sender.Shutdown(SocketShutdown.Both);
                sender.Close();
            }
            catch (Exception ex)
            {
                sender.Close();
                // Any connect, send or receive failure starts the Python process, so a later
                // request can reach it. This request is dropped, and "" is returned.
                StartPython();
                MessageBox.Show($"Exception in {GlobalVar.GetCurrentMethod()} : {ex.Message}", "Tentaculo");
            }
            return rspData;
        }




    }
}
