using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using irevit;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Tests
{
    // Hosts the add-in once per run as Revit does; a broken shutdown fails the run.
    public sealed class RevitHost : IDisposable
    {
        public readonly UIControlledApplication Ribbon = new UIControlledApplication();
        readonly Tentaculo addin = new Tentaculo();

        public RevitHost()
        {
            UiThread.Invoke(() => addin.OnStartup(Ribbon));
        }

        public void Dispose()
        {
            Protocol.ShutDown(GlobalVar.CLIENT_PORT, GlobalVar.SERVER_PORT, () => addin.OnShutdown(Ribbon));
        }
    }

    [CollectionDefinition("revit")]
    public class RevitCollection : ICollectionFixture<RevitHost> { }

    /// <summary>
    /// Tests in this collection share one RevitHost and run one after another, so they never use
    /// the same ports at once.
    /// </summary>
    [Collection("revit")]
    public class RevitTests
    {
        readonly RevitHost host;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty temp folder
        /// and file names like a.rvt never collide between tests.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public RevitTests(RevitHost host) { this.host = host; }

        /// <summary>
        /// Single throws unless exactly one button across all panels has this text.
        /// </summary>
        PushButtonData Button(string text) => host.Ribbon.Panels.SelectMany(p => p.Buttons).Single(b => b.Text == text);

        // Presses a button as Revit does: creates its command and executes it.
        Result Press(string text, UIApplication ui)
        {
            PushButtonData button = Button(text);
            // The command is loaded from the assembly path and class name recorded on the button,
            // not from a type known to the test.
            var command = (IExternalCommand)Activator.CreateInstance(System.Reflection.Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName));
            string message = "";
            return command.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
        }

        // Requests reach the add-in once a command has set its UIApplication.
        UIApplication Session(string version = "2024")
        {
            var ui = new UIApplication(new RevitApplication(version));
            // A companion must be listening while About is pressed, because the press sends its
            // check and menu request. It is disposed right away, leaving the listener free for
            // requests.
            using (new Companion(GlobalVar.CLIENT_PORT)) Press("About", ui);
            return ui;
        }

        /// <summary>
        /// Major version 1 is the one the listener accepts. Major version 2 gets "Incompatible
        /// protocol version".
        /// </summary>
        static (string function, System.Collections.ArrayList args) Request(string function, object arg = null, int versionMajor = 1) =>
            Protocol.Request(GlobalVar.SERVER_PORT, function, arg, versionMajor);

        [Fact]
        public void StartupBuildsTheTabWithSevenButtonsNamingTheAddInsClasses()
        {
            Assert.Equal(new[] { GlobalVar.TAB_TITLE }, host.Ribbon.Tabs);
            RibbonPanel panel = Assert.Single(host.Ribbon.Panels);
            Assert.Equal((GlobalVar.TAB_TITLE, GlobalVar.RIBBON_TITLE), (panel.TabName, panel.Name));
            Assert.Equal(Menu.Texts, panel.Buttons.Select(b => b.Text));
            var assembly = typeof(Tentaculo).Assembly;
            foreach (PushButtonData button in panel.Buttons)
            {
                Assert.Equal(assembly.Location, button.AssemblyName);
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(assembly.GetType(button.ClassName, true)));
                if (button.AvailabilityClassName != null)
                    Assert.True(typeof(IExternalCommandAvailability).IsAssignableFrom(assembly.GetType(button.AvailabilityClassName, true)));
            }
        }

        [Fact]
        public void OnlySaveAsVersionAndPublishNeedAnOpenDocument()
        {
            Assert.Equal(new[] { "Save as version", "Publish" },
                host.Ribbon.Panels[0].Buttons.Where(b => b.AvailabilityClassName == null).Select(b => b.Text));
            // No document is open here, yet every availability class must still report available.
            var noDocument = new UIApplication(new RevitApplication("2024"));
            foreach (string availability in host.Ribbon.Panels[0].Buttons.Select(b => b.AvailabilityClassName).Where(a => a != null))
            {
                var check = (IExternalCommandAvailability)Activator.CreateInstance(typeof(Tentaculo).Assembly.GetType(availability));
                Assert.True(check.IsCommandAvailable(noDocument, new CategorySet()));
            }
        }

        [Theory]
        [MemberData(nameof(Menu.Requests), MemberType = typeof(Menu))]
        public void ButtonSendsCheckThenItsMenuRequest(string text, string function)
        {
            using (var companion = new Companion(GlobalVar.CLIENT_PORT))
            {
                Assert.Equal(Result.Succeeded, Press(text, new UIApplication(new RevitApplication("2024"))));
                Assert.Equal(new[] { "check", function }, companion.Functions);
            }
        }

        [Fact]
        public void NoMenuRequestReachesAnIncompatibleOrMissingCompanion()
        {
            var ui = new UIApplication(new RevitApplication("2024"));
            // The companion rejects the check, so the menu request must never follow it.
            using (var companion = new Companion(GlobalVar.CLIENT_PORT, "Incompatible protocol version"))
            {
                Press("Todo list", ui);
                Assert.Equal(new[] { "check" }, companion.Functions);
            }

            // The first companion is disposed by now, so nothing listens on the client port and
            // the send fails. Console.Error is captured to count what is shown.
            TextWriter error = Console.Error;
            var shown = new StringWriter();
            Console.SetError(shown);
            try { Assert.Equal(Result.Succeeded, Press("Todo list", ui)); }
            finally { Console.SetError(error); }
            // One failed send: its error is shown and the companion start tried, once.
            string[] lines = shown.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Contains("Tentaculo: CTENTACULO_LOCATION environment variable is not set", lines);
        }

        [Fact]
        public void ListenerAnswersCheckByProtocolVersion()
        {
            Session();
            Assert.Equal(new object[] { "OK" }, Request("check").args.ToArray());
            Assert.Equal(new object[] { "Incompatible protocol version" }, Request("check", versionMajor: 2).args.ToArray());
        }

        [Fact]
        public void ListenerCreatesNamesSavesAndOpensFiles()
        {
            Session();
            string created = Path.Combine(dir, "a.rvt"), saved = Path.Combine(dir, "b.rvt");
            Assert.Equal(("create_file", null), Request("create_file", created));
            Assert.Equal(new object[] { created }, Request("file_name").args.ToArray());
            Assert.Equal(new object[] { true }, Request("save_file", saved).args.ToArray());
            Assert.True(File.Exists(saved));
            Assert.Equal(new object[] { saved }, Request("file_name").args.ToArray());
            // Opening a missing file still replies with no arguments and leaves the previously
            // active document in place.
            Assert.Equal(("open_file", null), Request("open_file", Path.Combine(dir, "missing.rvt")));
            Assert.Equal(new object[] { saved }, Request("file_name").args.ToArray());
        }

        [Fact]
        public void ImportedLinkIsSavedOnlyWhenTheSaveQueryIsAnsweredYes()
        {
            Session();
            string linked = Path.Combine(dir, "linked.rvt"), model = Path.Combine(dir, "model.rvt");
            Request("create_file", linked);
            Request("create_file", model);
            Request("import_file", linked);

            using (var boxes = new MessageBoxes(System.Windows.Forms.DialogResult.Cancel))
            {
                // Cancelling the dialog leaves the model file untouched.
                Assert.Equal(new object[] { true }, Request("save_query").args.ToArray());
                Assert.Empty(File.ReadAllLines(model));
            }
            using (var boxes = new MessageBoxes(System.Windows.Forms.DialogResult.Yes))
            {
                Assert.Equal(new object[] { false }, Request("save_query").args.ToArray());
                Assert.Equal(new[] { "Save Drawing" }, boxes.Captions);
            }
            // Answering Yes writes the linked path into the model file.
            Assert.Equal(new[] { linked }, File.ReadAllLines(model));
            // Once saved, the query answers false again.
            Assert.Equal(new object[] { false }, Request("save_query").args.ToArray());
        }

        [Fact]
        public void ScreenshotNeedsAnOpenDocument()
        {
            Session();
            string image = Path.Combine(dir, "shot.png");
            Assert.Equal(new object[] { false }, Request("screenshot", image).args.ToArray());
            Request("create_file", Path.Combine(dir, "a.rvt"));
            Assert.Equal(new object[] { true }, Request("screenshot", image).args.ToArray());
            // These are the first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(image).Take(4));
        }

        [Theory]
        [InlineData("2024", "")]
        [InlineData("2018", "untitled.rvt")]
        public void CloseFileClosesTheActiveDocument(string version, string nowActive)
        {
            UIApplication ui = Session(version);
            string model = Path.Combine(dir, "a.rvt");
            Request("create_file", model);
            Document old = ui.ActiveUIDocument.Document;
            Assert.Equal(("close_file", null), Request("close_file"));
            Assert.Equal(nowActive, Path.GetFileName((string)Request("file_name").args[0]));
            // Reopening the closed model yields a new Document rather than the closed one.
            Assert.NotSame(old, ui.OpenAndActivateDocument(model).Document);
        }
    }
}
