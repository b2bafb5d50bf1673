// Stand-in for the CAD host's application, document and editor API (ApplicationServices, EditorInput, Runtime,
// Windows): one document; the editor's prompts are answered from typed input (Editor.Input, the console by default).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class HostDatabases
    {
        internal static Database Active => ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database;
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Session = 0x200000 }
    public enum ErrorStatus { OK = 0, KeyNotFound = 20, NullObjectId = 5, InvalidInput = 3, FileNotFound = 62, NotApplicable = 100 }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public Exception(ErrorStatus status) : this(status, status.ToString()) { }
    }

    /// <summary>Progress on the command line.</summary>
    public class ProgressMeter : IDisposable
    {
        int limit, pos;
        public void SetLimit(int max) { limit = max; }
        public void Start() { }
        public void Start(string message) { Console.WriteLine(message); }
        public void MeterProgress() { pos++; }
        public void Stop() { }
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// LockDocument returns a lock that holds nothing in this stub, unlike AutoCAD, where it locks
    /// the document until disposed.
    /// </summary>
    public class DocumentLock : IDisposable { public void Dispose() { } }

    public class Document
    {
        public Database Database { get; } = new Database();
        public Editor Editor { get; }
        public string Name { get; set; } = "Drawing1.dwg";
        public bool IsNamedDrawing { get; internal set; }
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        internal Document() { Editor = new Editor(this); }
        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>
        /// Here the string is only queued in PendingCommands; AutoCAD runs it as a command in the
        /// document.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Application.PendingCommands.Enqueue(command);
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }
        public DocumentCollectionEventArgs(Document doc) { Document = doc; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }
        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
        /// <summary>
        /// This stub holds at most one document, so Count is 0 or 1.
        /// </summary>
        public int Count => MdiActiveDocument == null ? 0 : 1;
        /// <summary>Makes a new empty drawing the active one.</summary>
        public Document Add()
        {
            MdiActiveDocument = new Document();
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            return MdiActiveDocument;
        }
        /// <summary>
        /// The callback runs at once on the calling thread here, rather than in AutoCAD's command
        /// context.
        /// </summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);
    }

    public class MainWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public class Application
    {
        internal static readonly Queue<string> PendingCommands = new Queue<string>();
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; } = new Version(24, 2, 0);
        public static object AcadApplication { get; } = new Interop.AcadApplication();
        public static MainWindow MainWindow { get; } = new MainWindow();
        public static List<string> LoadedMenus { get; } = new List<string>();
        /// <summary>
        /// The owner handle is ignored and the form is shown with ShowDialog.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowModalDialog(IntPtr owner, System.Windows.Forms.Form form) => form.ShowDialog();
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => form.ShowDialog();
        public static void ShowAlertDialog(string message) => Console.WriteLine(message);
        public static void LoadPartialMenu(string file) { if (File.Exists(file) && !LoadedMenus.Contains(file)) LoadedMenus.Add(file); }
        public static void UnloadPartialMenu(string file) => LoadedMenus.Remove(file);
        /// <summary>
        /// Every name gives null in this stub, unlike AutoCAD, which returns the variable's current
        /// value.
        /// </summary>
        public static object GetSystemVariable(string name) => null;
        /// <summary>
        /// Ignored here; AutoCAD sets the variable.
        /// </summary>
        public static void SetSystemVariable(string name, object value) { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application : Autodesk.AutoCAD.ApplicationServices.Application { }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
    [Flags] public enum UserInputControls { Default = 0, NoZeroResponseAccepted = 2, NoNegativeResponseAccepted = 4, Accept3dCoordinates = 128, NullResponseAccepted = 1, GovernedByOrthoMode = 0x1000 }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; }
    }
    public class PromptPointResult : PromptResult { public Point3d Value { get; internal set; } }
    public class PromptEntityResult : PromptResult { public ObjectId ObjectId { get; internal set; } public Point3d PickedPoint { get; internal set; } }
    public class PromptDoubleResult : PromptResult { public double Value { get; internal set; } }

    public class PromptOptions
    {
        public string Message { get; set; }
        public PromptOptions(string message) { Message = message; }
        public bool AllowNone { get; set; }
    }
    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public bool UseDefaultValue { get; set; }
        public string DefaultValue { get; set; }
    }
    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }
    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<Type> allowed = new List<Type>();
        internal string reject;
        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) { reject = message; }
        /// <summary>
        /// exactMatch is ignored, so subclasses of an allowed type pass too, while AutoCAD accepts
        /// only the exact class when it is true.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) { allowed.Add(type); }
    }
    public class JigPromptPointOptions : PromptPointOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
    }

    public enum SamplerStatus { OK, NoChange, Cancel }

    public class JigPrompts
    {
        readonly Editor editor;
        internal JigPrompts(Editor editor) { this.editor = editor; }
        /// <summary>
        /// One typed point answers the jig, whereas AutoCAD samples the cursor repeatedly while it
        /// moves.
        /// </summary>
        public PromptPointResult AcquirePoint(JigPromptPointOptions options) { var r = editor.GetPoint(options); editor.lastPoint = r.Status; return r; }
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        protected internal abstract bool Update();
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        public Entity Entity { get; }
    }

    /// <summary>The command line: prompts are printed, answers read from Input (a line each).</summary>
    public class Editor
    {
        public static TextReader Input { get; set; } = Console.In;
        readonly ApplicationServices.Document doc;
        internal Editor(ApplicationServices.Document doc) { this.doc = doc; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public ApplicationServices.Document Document => doc;

        public void WriteMessage(string message, params object[] args) => Console.Write(args.Length == 0 ? message : string.Format(message, args));
        public void Regen() { }
        public void UpdateScreen() { }

        /// <summary>Reads one answer; null on end of input.</summary>
        internal static string Read(string prompt)
        {
            Console.Write(prompt.TrimStart('\n') + " ");
            var line = Input.ReadLine();
            if (line != null && (Input != Console.In || Console.IsInputRedirected)) Console.WriteLine(line);
            return line?.Trim();
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        /// <summary>
        /// The whole line is the answer here and AllowSpaces is ignored, while AutoCAD ends input
        /// at a space unless AllowSpaces is set.
        /// </summary>
        public PromptResult GetString(PromptStringOptions o)
        {
            var s = Read("\n" + o.Message + (o.UseDefaultValue ? $" <{o.DefaultValue}>" : "") + ":");
            if (s == null) return new PromptResult { Status = PromptStatus.Cancel };
            if (s == "" && o.UseDefaultValue) s = o.DefaultValue;
            return new PromptResult { Status = PromptStatus.OK, StringResult = s };
        }

        internal static bool TryParsePoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            var parts = (s ?? "").Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        /// <summary>A point typed as x,y or x,y,z; Enter or end of input cancels.</summary>
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            while (true)
            {
                var s = Read("\n" + o.Message.TrimEnd(' ', ':') + ":");
                if (string.IsNullOrEmpty(s)) return new PromptPointResult { Status = s == null ? PromptStatus.Cancel : o.AllowNone ? PromptStatus.None : PromptStatus.Cancel };
                if (TryParsePoint(s, out var p)) return new PromptPointResult { Status = PromptStatus.OK, Value = p };
                Console.WriteLine("Point or option keyword required.");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            var s = Read("\n" + o.Message + ":");
            if (string.IsNullOrEmpty(s)) return o.UseDefaultValue && s != null ? new PromptDoubleResult { Status = PromptStatus.OK, Value = o.DefaultValue } : new PromptDoubleResult { Status = PromptStatus.Cancel };
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? new PromptDoubleResult { Status = PromptStatus.OK, Value = d } : new PromptDoubleResult { Status = PromptStatus.Error };
        }

        /// <summary>An entity picked by its handle (as the runner's LIST shows it) or "L" for the last one drawn.</summary>
        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var s = Read("\n" + o.Message.TrimEnd(' ', ':') + " (handle or L):");
                if (string.IsNullOrEmpty(s)) return new PromptEntityResult { Status = s == null || !o.AllowNone ? PromptStatus.Cancel : PromptStatus.None };
                var ents = doc.Database.ModelSpaceEntities();
                Entity ent = s.Equals("L", StringComparison.OrdinalIgnoreCase) ? ents.LastOrDefault()
                    : long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) ? ents.FirstOrDefault(e => e.Handle.Value == h) : null;
                if (ent == null) { Console.WriteLine("Nothing selected."); continue; }
                if (o.allowed.Count > 0 && !o.allowed.Any(t => t.IsInstanceOfType(ent))) { Console.WriteLine((o.reject ?? "Invalid selection.").TrimStart('\n')); continue; }
                return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = ent.ObjectId };
            }
        }

        /// <summary>Runs a jig: its point prompt is asked once, then the entity is updated to it.</summary>
        public PromptResult Drag(Jig jig)
        {
            var status = jig.Sampler(new JigPrompts(this));
            if (status == SamplerStatus.Cancel || lastPointStatus != PromptStatus.OK) return new PromptResult { Status = PromptStatus.Cancel };
            jig.Update();
            return new PromptResult { Status = PromptStatus.OK };
        }
        PromptStatus lastPointStatus => lastPoint;
        internal PromptStatus lastPoint = PromptStatus.OK;

        public Task CommandAsync(params object[] args)
        {
            // Arguments are only queued as text; AutoCAD runs them as a command and completes the
            // task afterwards.
            foreach (var a in args) ApplicationServices.Application.PendingCommands.Enqueue(a.ToString());
            return Task.CompletedTask;
        }
    }
}
