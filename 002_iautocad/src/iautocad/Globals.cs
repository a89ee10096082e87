/*
 * Holds the constants shared by both directions of the local socket link, and the JSON message
 * shape: a function name, optional arguments, and this build's protocol version, which every new
 * instance carries.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;


namespace iautocad
{
    public static class GlobalVar
    {
        public const string SERVER_IP = "127.0.0.1";
        public const int SERVER_PORT = 11003;
        public const int CLIENT_PORT = 11002;
        public const int VERSION_MAJOR = 1;
        public const int VERSION_MINOR = 1;
        public const string RIBBON_ID = "cerebro_tentaculo";
        public const string RIBBON_TITLE = "Tentaculo";
        public const string TAB_TITLE = "Cerebro";
        /// <summary>
        /// NoInlining keeps the caller as a real stack frame, so frame 1 is the method that called
        /// this one; error dialogs use it to name where the exception was caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethod()
        {
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(1);

            return sf.GetMethod().Name;
        }
    }

    public class MessageObject
    {
        public string function;
        public object[] args;
        public int versionMajor = GlobalVar.VERSION_MAJOR;
        public int versionMinor = GlobalVar.VERSION_MINOR;
    }
}
