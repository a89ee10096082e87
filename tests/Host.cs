using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The plug-ins' ports are fixed and their listeners' stop flags static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Both plug-ins' ribbon buttons, in their order, and the menu request each sends.
    static class Menu
    {
        public static readonly string[] Texts = { "Todo list", "Link/Embed", "Settings", "Save as version", "Publish", "About", "Logout" };
        static readonly string[] functions = { "menu_todolist", "menu_browser", "menu_settings", "menu_createreport", "menu_publish", "menu_about", "menu_logout" };

        public static TheoryData<string, string> Requests
        {
            get
            {
                var data = new TheoryData<string, string>();
                for (int i = 0; i < Texts.Length; i++) data.Add(Texts[i], functions[i]);
                return data;
            }
        }
    }

    // The host's UI thread, running a message loop as the host's main window does.
    static class UiThread
    {
        static readonly Control control = Start();

        static Control Start()
        {
            Control created = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return created;
        }

        public static void Invoke(Action action) => control.Invoke(action);
    }

    // Answers every MessageBox shown until disposed, as a person would, and keeps their captions.
    sealed class MessageBoxes : IDisposable
    {
        public readonly List<string> Captions = new List<string>();
        readonly HashSet<Form> answered = new HashSet<Form>();
        readonly Thread thread;
        volatile bool done;

        public MessageBoxes(DialogResult answer)
        {
            thread = new Thread(() =>
            {
                while (!done)
                {
                    Form box = null;
                    try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !answered.Contains(f)); }
                    catch (InvalidOperationException) { }
                    if (box == null) { Thread.Sleep(20); continue; }
                    answered.Add(box);
                    Captions.Add(box.Text);
                    box.BeginInvoke(new Action(() => box.DialogResult = answer));
                }
            }) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            done = true;
            thread.Join();
        }
    }

    // Plays the companion on its port: records the function of each request and answers it.
    sealed class Companion : IDisposable
    {
        public readonly List<string> Functions = new List<string>();
        readonly TcpListener listener;

        public Companion(int port, string checkAnswer = "OK")
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            string function = (string)Protocol.Read(client)["function"];
                            lock (Functions) Functions.Add(function);
                            Protocol.Write(client, function, function == "check" ? new object[] { checkAnswer } : null);
                        }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();
    }

    static class Protocol
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        // Sends one request to a plug-in's listener; returns the answer's function and args.
        public static (string function, ArrayList args) Request(int port, string function, object arg = null, int versionMajor = 1)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                Write(client, function, arg == null ? null : new[] { arg }, versionMajor);
                var answer = Read(client);
                return ((string)answer["function"], (ArrayList)answer["args"]);
            }
        }

        public static void Write(TcpClient client, string function, object[] args, int versionMajor = 1)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(new { function, args, versionMajor, versionMinor = 1 }));
            client.GetStream().Write(data, 0, data.Length);
        }

        // Reads until the text parses: the plug-ins do not shut their sending side.
        public static Dictionary<string, object> Read(TcpClient client)
        {
            var text = new StringBuilder();
            var buffer = new byte[1024];
            while (true)
            {
                int read = client.GetStream().Read(buffer, 0, buffer.Length);
                if (read == 0) throw new InvalidOperationException($"Connection closed after \"{text}\"");
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                try { return json.Deserialize<Dictionary<string, object>>(text.ToString()); }
                catch (ArgumentException) { }
            }
        }

        // Shuts a plug-in down as its host does: it must send stop to the companion and close
        // its listener. A fixture's Dispose can't fail a test, so a broken shutdown ends the run.
        public static void ShutDown(int companionPort, int listenerPort, Action shutdown)
        {
            try
            {
                using (var companion = new Companion(companionPort))
                {
                    UiThread.Invoke(shutdown);
                    if (!companion.Functions.SequenceEqual(new[] { "check", "stop" }))
                        throw new InvalidOperationException("Shutdown sent: " + string.Join(", ", companion.Functions));
                }
                for (int tries = 0; ; tries++, Thread.Sleep(100))
                {
                    try { new TcpClient("127.0.0.1", listenerPort).Close(); }
                    catch (SocketException) { return; }
                    if (tries == 50) throw new InvalidOperationException($"The listener on {listenerPort} still takes connections");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Environment.Exit(1);
            }
        }
    }
}
