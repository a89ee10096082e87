using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using iautocad;
using Xunit;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    // Loads the plug-in once per run with no drawing open and before the ribbon is up, then
    // brings the ribbon up and starts a drawing, as AutoCAD may; a broken shutdown fails the run.
    public sealed class AutoCADHost : IDisposable
    {
        readonly IExtensionApplication plugin = new iautocad.Tentaculo();

        public AutoCADHost()
        {
            var documents = AcadApplication.DocumentManager;
            // The startup drawing is the only one, so closing it leaves MdiActiveDocument null
            // while the plug-in initializes.
            documents.MdiActiveDocument.CloseAndDiscard();
            // Under Mono a user-level variable reads null: the companion start shows why.
            using (new MessageBoxes(DialogResult.OK)) UiThread.Invoke(plugin.Initialize);
            // The ribbon is null during Initialize, so the tab tests pass only if the plug-in adds
            // its tab once the ribbon appears.
            UiThread.Invoke(ComponentManager.ShowRibbon);
            // Add does not activate the new drawing, so it is made active here.
            documents.MdiActiveDocument = documents.Add("acad.dwt");
        }

        public void Dispose()
        {
            Protocol.ShutDown(GlobalVar.CLIENT_PORT, GlobalVar.SERVER_PORT, plugin.Terminate);
        }
    }

    [CollectionDefinition("autocad")]
    public class AutoCADCollection : ICollectionFixture<AutoCADHost> { }

    [Collection("autocad")]
    public class AutoCADTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty temporary
        /// folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public AutoCADTests(AutoCADHost host) { }

        /// <summary>
        /// Both Id and Title must match; TabButtons asserts exactly one such tab, so a tab added
        /// twice fails.
        /// </summary>
        static RibbonTab[] OurTabs() => ComponentManager.Ribbon.Tabs.Where(t => t.Id == GlobalVar.RIBBON_ID && t.Title == GlobalVar.TAB_TITLE).ToArray();

        static IEnumerable<RibbonButton> Buttons(IEnumerable<RibbonItem> items) =>
            items.SelectMany(i => i is RibbonRowPanel row ? Buttons(row.Items) : i is RibbonButton b ? new[] { b } : new RibbonButton[0]);

        static RibbonButton[] TabButtons() => Buttons(Assert.Single(OurTabs()).Panels.SelectMany(p => p.Source.Items)).ToArray();

        static void Press(string text)
        {
            RibbonButton button = TabButtons().Single(b => b.Text == text);
            UiThread.Invoke(() => button.CommandHandler.Execute(button));
        }

        static (string function, System.Collections.ArrayList args) Request(string function, object arg = null, int versionMajor = 1) =>
            Protocol.Request(GlobalVar.SERVER_PORT, function, arg, versionMajor);

        [Fact]
        public void TabComesWithTheRibbonAndAgainAfterAWorkspaceSwitch()
        {
            Assert.Equal(Menu.Texts, TabButtons().Select(b => b.Text));
            var commands = typeof(MyCommands).GetMethods().Select(m => m.GetCustomAttributes(typeof(CommandMethodAttribute), false).Cast<CommandMethodAttribute>().SingleOrDefault())
                .Where(c => c != null).Select(c => c.GroupName + "." + c.GlobalName);
            Assert.All(TabButtons(), b => Assert.Contains((string)b.CommandParameter, commands));

            // Removing the tab and then switching workspace checks that the plug-in adds the tab
            // back exactly once.
            ComponentManager.Ribbon.Tabs.Remove(OurTabs()[0]);
            UiThread.Invoke(() => AcadApplication.SetSystemVariable("WSCURRENT", "Drafting"));
            Assert.Equal(Menu.Texts, TabButtons().Select(b => b.Text));
        }

        [Theory]
        [MemberData(nameof(Menu.Requests), MemberType = typeof(Menu))]
        public void ButtonAndTypedCommandSendCheckThenTheMenuRequest(string text, string function)
        {
            using (var companion = new Companion(GlobalVar.CLIENT_PORT))
            {
                Press(text);
                // CommandParameter is "Group.Name"; only Name is typed, so the command is found by
                // its global name alone.
                string name = ((string)TabButtons().Single(b => b.Text == text).CommandParameter).Split('.')[1];
                UiThread.Invoke(() => AcadApplication.DocumentManager.MdiActiveDocument.SendStringToExecute(name + " ", true, false, true));
                // The button and the typed command each send check first, then the menu's own
                // request.
                Assert.Equal(new[] { "check", function, "check", function }, companion.Functions);
            }
        }

        [Fact]
        public void NoMenuRequestReachesAnIncompatibleOrMissingCompanion()
        {
            using (var companion = new Companion(GlobalVar.CLIENT_PORT, "Incompatible protocol version"))
            {
                Press("Todo list");
                // When check is refused, the menu request is never sent.
                Assert.Equal(new[] { "check" }, companion.Functions);
            }
            // One failed send: the companion start and the error are shown, once.
            using (var boxes = new MessageBoxes(DialogResult.OK))
            {
                // No companion is listening here, so the send fails.
                Press("Todo list");
                Assert.Equal(new[] { "Tentaculo", "Tentaculo" }, boxes.Captions);
            }
        }

        [Fact]
        public void ListenerAnswersCheckByProtocolVersion()
        {
            Assert.Equal(new object[] { "OK" }, Request("check").args.ToArray());
            Assert.Equal(new object[] { "Incompatible protocol version" }, Request("check", versionMajor: 2).args.ToArray());
        }

        [Fact]
        public void ListenerCreatesNamesSavesClosesAndOpensFiles()
        {
            string created = Path.Combine(dir, "a.dwg"), saved = Path.Combine(dir, "b.dwg");
            // Name of the drawing that was active before, expected back after close_file.
            string before = (string)Request("file_name").args[0];
            Assert.Equal(("create_file", null), Request("create_file", created));
            Assert.Equal(new object[] { created }, Request("file_name").args.ToArray());
            Assert.Equal(new object[] { true }, Request("save_file", saved).args.ToArray());
            Assert.True(File.Exists(saved));
            Assert.Equal(new object[] { saved }, Request("file_name").args.ToArray());
            Assert.Equal(("close_file", null), Request("close_file"));
            // Closing the created drawing makes the last remaining drawing active again.
            Assert.Equal(new object[] { before }, Request("file_name").args.ToArray());
            using (var boxes = new MessageBoxes(DialogResult.OK))
            {
                // A missing file and a missing folder each show one box: two in all.
                Assert.Equal(("open_file", null), Request("open_file", Path.Combine(dir, "missing.dwg")));
                Assert.Equal(new object[] { false }, Request("save_file", Path.Combine(dir, "missing", "c.dwg")).args.ToArray());
                Assert.Equal(new[] { "Tentaculo", "Tentaculo" }, boxes.Captions);
            }
            Request("open_file", saved);
            Assert.Equal(new object[] { saved }, Request("file_name").args.ToArray());
        }

        [Fact]
        public void AttachedXrefIsSavedOnlyWhenTheSaveQueryIsAnsweredYes()
        {
            string linked = Path.Combine(dir, "linked.dwg"), drawing = Path.Combine(dir, "drawing.dwg");
            Request("create_file", linked);
            Request("create_file", drawing);
            Request("import_file", linked);
            // Attaching the xref marks the drawing modified, so DBMOD reads 1.
            Assert.Equal(1, Convert.ToInt16(AcadApplication.GetSystemVariable("DBMOD")));

            using (var boxes = new MessageBoxes(DialogResult.Cancel))
            {
                // With Cancel the query answers true and the drawing file stays empty.
                Assert.Equal(new object[] { true }, Request("save_query").args.ToArray());
                Assert.Empty(File.ReadAllLines(drawing));
            }
            using (var boxes = new MessageBoxes(DialogResult.Yes))
            {
                // With Yes the drawing is saved and the query answers false.
                Assert.Equal(new object[] { false }, Request("save_query").args.ToArray());
                Assert.Equal(new[] { "Save Drawing" }, boxes.Captions);
            }
            Assert.Equal(new[] { linked }, File.ReadAllLines(drawing));
            // With nothing left unsaved, the query answers false again.
            Assert.Equal(new object[] { false }, Request("save_query").args.ToArray());
        }

        [Fact]
        public void ScreenshotWritesAnImageOfTheActiveDrawing()
        {
            string image = Path.Combine(dir, "shot.png");
            using (new MessageBoxes(DialogResult.OK))
                Assert.Equal(new object[] { false }, Request("screenshot", Path.Combine(dir, "missing", "shot.png")).args.ToArray());
            Assert.Equal(new object[] { true }, Request("screenshot", image).args.ToArray());
            using (var shot = Image.FromFile(image))
                Assert.Equal((new Size(800, 600), System.Drawing.Imaging.ImageFormat.Png), (shot.Size, shot.RawFormat));
        }
    }
}
