// Stand-in for the AutoCAD .NET API (AcMgd, AcDbMgd, AcCoreMgd): only the types
// and members that 002_iautocad calls. AutoCAD is not rebuilt; drawings live in
// memory and a drawing file is plain text holding its external references, one a line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum CommandFlags { Modal }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string group, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = group;
            GlobalName = globalName;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public static Point3d Origin => new Point3d();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion { AC1032 }

    public enum OpenMode { ForRead, ForWrite }

    public class SecurityParameters { }

    public struct ObjectId
    {
        internal ObjectId(DBObject dbObject) { Object = dbObject; }

        internal DBObject Object { get; }
    }

    public abstract class DBObject { }

    public abstract class Entity : DBObject { }

    public class BlockTableRecord : DBObject
    {
        public ObjectId AppendEntity(Entity entity) => new ObjectId(entity);
    }

    public class BlockReference : Entity
    {
        /// <summary>
        /// Both arguments are ignored here; no position or block is kept.
        /// </summary>
        public BlockReference(Point3d position, ObjectId blockTableRecord) { }
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object;

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() { }

        /// <summary>
        /// Disposing undoes nothing here; in AutoCAD, disposing a transaction that was not
        /// committed aborts its changes.
        /// </summary>
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Database
    {
        internal readonly List<string> Xrefs = new List<string>();
        private readonly BlockTableRecord modelSpace = new BlockTableRecord();

        internal Database(string fileName) { FileName = fileName; }

        internal string FileName { get; private set; }
        internal bool Modified { get; private set; }

        public SecurityParameters SecurityParameters { get; } = new SecurityParameters();
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public ObjectId CurrentSpaceId => new ObjectId(modelSpace);

        public ObjectId AttachXref(string fileName, string blockName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException($"{fileName} was not found");
            Xrefs.Add(fileName);
            Modified = true;
            return new ObjectId(new BlockTableRecord());
        }

        public void SaveAs(string fileName, bool bakAndRename, DwgVersion version, SecurityParameters security)
        {
            File.WriteAllLines(fileName, Xrefs);
            FileName = fileName;
            Modified = false;
        }

        internal static Database Load(string fileName)
        {
            var database = new Database(fileName);
            database.Xrefs.AddRange(File.ReadAllLines(fileName).Where(l => l.Length > 0));
            return database;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }

        public string Name { get; }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        internal Document(Database database) { Database = database; }

        public string Name => Database.FileName;
        public Database Database { get; }
        public Editor Editor { get; } = new Editor();

        public void CloseAndDiscard()
        {
            Core.Application.DocumentManager.Close(this);
        }

        // A renderer is not rebuilt: the preview is blank.
        public Bitmap CapturePreviewImage(uint width, uint height)
        {
            return new Bitmap((int)width, (int)height);
        }

        public DocumentLock LockDocument() => new DocumentLock();

        // Runs the command whose "Group.Name" or "Name" is the first word, as the command line does.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // Runs the command before returning; AutoCAD queues the string and runs it once the
            // command line is idle.
            string name = command.Trim().Split(' ')[0];
            MethodInfo method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "AcMgd"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods())
                .FirstOrDefault(m => m.GetCustomAttribute<CommandMethodAttribute>() is CommandMethodAttribute c &&
                    (string.Equals(name, c.GlobalName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(name, c.GroupName + "." + c.GlobalName, StringComparison.OrdinalIgnoreCase)));
            if (method == null)
            {
                Editor.WriteMessage($"Unknown command \"{name}\".\n");
                return;
            }
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
        }
    }

    public class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();
        private int drawings;

        internal DocumentCollection()
        {
            MdiActiveDocument = Add("acad.dwt");
        }

        public Document MdiActiveDocument { get; set; }

        public Document Add(string templateFileName)
        {
            var document = new Document(new Database($"Drawing{++drawings}.dwg"));
            documents.Add(document);
            return document;
        }

        public Document Open(string fileName, bool forReadOnly)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException($"{fileName} was not found");
            MdiActiveDocument = new Document(Database.Load(fileName));
            documents.Add(MdiActiveDocument);
            return MdiActiveDocument;
        }

        internal void Close(Document document)
        {
            documents.Remove(document);
            if (MdiActiveDocument == document) MdiActiveDocument = documents.LastOrDefault();
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> variables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        // DBMOD is 1 while the active drawing has unsaved changes.
        public static object GetSystemVariable(string name)
        {
            if (name.Equals("DBMOD", StringComparison.OrdinalIgnoreCase))
                return (short)(DocumentManager.MdiActiveDocument?.Database.Modified == true ? 1 : 0);
            return variables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            variables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }
}
