// Stand-in for the Revit API (RevitAPI.dll): only the types and members that
// 001_irevit calls. Revit is not rebuilt; documents live in memory and a
// document file is plain text holding the paths it links, one a line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    // The add-in imports this namespace but uses none of its types.
    internal static class NamespaceHolder { }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        internal readonly List<Document> Documents = new List<Document>();

        /// <summary>
        /// Revit's Application has no public constructor; this stub lets a host make one with any
        /// version number.
        /// </summary>
        public Application(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }

        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            return Open(new Document(this));
        }

        internal Document Open(Document document)
        {
            Documents.Add(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.ApplicationServices;

    public enum UnitSystem { Imperial }
    public enum ZoomFitType { FitToPage }
    public enum FitDirectionType { Horizontal }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_300 }

    public class ElementSet { }

    public class CategorySet { }

    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class ImageExportOptions
    {
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
    }

    public class Document
    {
        internal readonly Application Application;
        internal readonly List<string> LinkTypes = new List<string>();
        internal readonly List<string> Links = new List<string>();

        internal Document(Application application) { Application = application; }

        internal Transaction OpenTransaction { get; set; }

        // As in Revit, the model changes only inside a started transaction.
        internal void Modify()
        {
            if (OpenTransaction == null)
                throw new InvalidOperationException("Attempt to modify the model outside of transaction.");
        }

        public string PathName { get; private set; } = "";

        public bool IsModified { get; internal set; }

        public void SaveAs(string pathName, SaveAsOptions options)
        {
            if (File.Exists(pathName) && !options.OverwriteExistingFile)
                throw new InvalidOperationException($"{pathName} already exists");
            File.WriteAllLines(pathName, Links);
            PathName = pathName;
            IsModified = false;
        }

        public void Save()
        {
            SaveAs(PathName, new SaveAsOptions { OverwriteExistingFile = true });
        }

        /// <summary>
        /// Closing the active document is allowed here; Revit throws InvalidOperationException for
        /// it.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (saveModified && IsModified) Save();
            return Application.Documents.Remove(this);
        }

        // A renderer is not rebuilt: the image is blank, PixelSize wide.
        public void ExportImage(ImageExportOptions options)
        {
            using (var image = new Bitmap(options.PixelSize, options.PixelSize * 3 / 4))
                image.Save(options.FilePath, ImageFormat.Png);
        }

        internal static Document Load(Application application, string pathName)
        {
            var document = new Document(application) { PathName = pathName };
            document.Links.AddRange(File.ReadAllLines(pathName).Where(l => l.Length > 0));
            return document;
        }
    }

    // Rolls back the links made since Start unless committed.
    public class Transaction : IDisposable
    {
        private readonly Document document;
        private int linkTypes, links;

        public Transaction(Document document, string name) { this.document = document; }

        public void Start()
        {
            // A second Start just replaces the open transaction here; Revit throws when a
            // transaction is already open on the document.
            linkTypes = document.LinkTypes.Count;
            links = document.Links.Count;
            document.OpenTransaction = this;
        }

        public void Commit()
        {
            document.OpenTransaction = null;
        }

        public void Dispose()
        {
            if (document.OpenTransaction != this) return;
            document.LinkTypes.RemoveRange(linkTypes, document.LinkTypes.Count - linkTypes);
            document.Links.RemoveRange(links, document.Links.Count - links);
            document.OpenTransaction = null;
        }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }

        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string userVisiblePath)
        {
            return new ModelPath(userVisiblePath);
        }
    }

    public class RevitLinkOptions
    {
        public RevitLinkOptions(bool isAttached) { }
    }

    public class LinkLoadResult
    {
        public ElementId ElementId { get; internal set; }
    }

    public class RevitLinkType
    {
        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            if (!File.Exists(path.Path))
                throw new FileNotFoundException($"{path.Path} was not found");
            document.Modify();
            document.LinkTypes.Add(path.Path);
            return new LinkLoadResult { ElementId = new ElementId(document.LinkTypes.Count - 1) };
        }
    }

    public class RevitLinkInstance
    {
        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
        {
            document.Modify();
            document.Links.Add(document.LinkTypes[revitLinkTypeId.IntegerValue]);
            document.IsModified = true;
            return new RevitLinkInstance();
        }
    }
}
