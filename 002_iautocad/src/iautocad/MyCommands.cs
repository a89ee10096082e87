/*
 * Registers AutoCAD commands in the "Cerebro" group, which the ribbon buttons run. Each command
 * forwards a fixed function name to the external Python process through Sender.MessageFunction.
 * That call first does a "check" round trip and sends the name only if the reply is OK, so a
 * command whose check fails does nothing beyond the error dialogs.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace iautocad
{
    public class MyCommands
    {

        [CommandMethod("Cerebro", "Todolist", "menu_todolist", CommandFlags.Modal)]
        public void CmdTodolist()
        {
            Sender.MessageFunction("menu_todolist");
        }

        [CommandMethod("Cerebro", "Browser", "menu_browser", CommandFlags.Modal)]
        public void CmdBrowser()
        {
            Sender.MessageFunction("menu_browser");
        }

        [CommandMethod("Cerebro", "Createreport", "menu_createreport", CommandFlags.Modal)]
        public void CmdReport()
        {
            Sender.MessageFunction("menu_createreport");
        }

        [CommandMethod("Cerebro", "Publish", "menu_publish", CommandFlags.Modal)]
        public void CmdPublish()
        {
            Sender.MessageFunction("menu_publish");
        }

        [CommandMethod("Cerebro", "Logout", "menu_logout", CommandFlags.Modal)]
        public void CmdLogout()
        {
            Sender.MessageFunction("menu_logout");
        }

        [CommandMethod("Cerebro", "Settings", "menu_settings", CommandFlags.Modal)]
        public void CmdSettings()
        {
            Sender.MessageFunction("menu_settings");
        }

        [CommandMethod("Cerebro", "About", "menu_about", CommandFlags.Modal)]
        public void CmdAbout()
        {
            Sender.MessageFunction("menu_about");
        }
    }
}
