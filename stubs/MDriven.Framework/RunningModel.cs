// Stand-in for the framework's running model spaces and model server (EcoSpaceGenericx, AppCompleteGeneric):
// loading a model file into a type system with its view models and actions, pooling object spaces per model
// checksum, and the model server of server mode, which serves app slot A0 from App_Data/ModelServer/A0.model.xml.
// The login to it is checked against the credentials the settings give, as the real server would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Eco.Actions.Runtime;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;

namespace EcoSpaceGenericx
{
    public interface IEcoSpaceExecutableByTurnkey
    {
        string GetLatestAvailableChecksum();
        string CreationChecksum { get; }
        string CodeDressingInfo { get; }
        bool DeactivatedAndDisposed { get; }
    }

    public class OnNewModelIsUsedForFirstTimeArgs : EventArgs
    {
        public byte[] Modlrfile;
    }

    public static class AssemblyHandling
    {
        static bool _set;
        /// <summary>Assemblies loaded from a folder find their neighbours in the same folder.</summary>
        public static void EnsureAssemblyResolveSet()
        {
            if (_set) return;
            _set = true;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new System.Reflection.AssemblyName(e.Name).Name + ".dll";
                var from = e.RequestingAssembly?.Location;
                if (string.IsNullOrEmpty(from)) return null;
                var candidate = Path.Combine(Path.GetDirectoryName(from), name);
                return File.Exists(candidate) ? System.Reflection.Assembly.LoadFrom(candidate) : null;
            };
        }
    }

    public class AppSlotSettings
    {
        static readonly Dictionary<int, AppSlotSettings> _slots = new Dictionary<int, AppSlotSettings>();
        public string AssetsTKPath { get; set; }
        public static AppSlotSettings GetAppSlotSettings(int databaseId)
        {
            lock (_slots)
            {
                if (!_slots.TryGetValue(databaseId, out var s)) _slots.Add(databaseId, s = new AppSlotSettings());
                return s;
            }
        }
    }

    public static class RunningTypeSystem
    {
        static readonly Dictionary<string, Func<string>> _providers = new Dictionary<string, Func<string>>();
        internal static void SetLatestChecksumProvider(string databaseId, Func<string> provider)
        {
            lock (_providers) _providers[databaseId] = provider;
        }
        public static string GetLatestAvailableChecksumFor(string databaseId)
        {
            Func<string> p;
            lock (_providers) _providers.TryGetValue(databaseId, out p);
            return p?.Invoke() ?? "";
        }
    }

    /// <summary>A model file read once per checksum: its type system, view models and actions.</summary>
    public class LoadedModel
    {
        public string Checksum;
        public byte[] Bytes;
        public XDocument Document;
        public TypeSystem TypeSystem;
        public List<ViewModelRTCreator> ViewModels;
        public ActionsRuntime Actions;

        public static LoadedModel Load(string checksum, byte[] bytes)
        {
            var doc = XDocument.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            var hash = BitConverter.ToInt32(SHA256.HashData(bytes), 0) & int.MaxValue;
            var actions = doc.Root.Element("Actions");
            return new LoadedModel
            {
                Checksum = checksum,
                Bytes = bytes,
                Document = doc,
                TypeSystem = ModelFile.LoadTypeSystem(doc, hash),
                ViewModels = doc.Root.Elements("ViewModel").Select(ViewModelRTCreator.FromXml).ToList(),
                Actions = actions == null ? new ActionsRuntime() : ActionsRTCreator.LoadFromXmlString(actions.ToString()).CreateRuntime()
            };
        }
    }

    /// <summary>An object space over a loaded model and the store of its app slot.</summary>
    public abstract class RunningModelEcoSpaceBase : DefaultEcoSpace, IEcoSpaceExecutableByTurnkey
    {
        static readonly Dictionary<string, LoadedModel> _models = new Dictionary<string, LoadedModel>();
        static readonly Dictionary<string, Stack<RunningModelEcoSpaceBase>> _free = new Dictionary<string, Stack<RunningModelEcoSpaceBase>>();
        static string _user, _pwd;

        public static bool DESIGNERMODE { get; set; }
        public static int TheCountOfFreeEcoSpacesToSave { get; set; } = 10;
        public static StringBuilder LastLogFromCreationOfPrototypeTypeSystem { get; private set; } = new StringBuilder();
        public static event EventHandler<OnNewModelIsUsedForFirstTimeArgs> OnNewModelIsUsedForFirstTime;
        public static int ActiveDatabaseID { get; private set; }
        public static bool AccountOverride_InitDoneForThisModel { get; set; }
        public static string AccountViewsOverride_AccountLogin { get; set; } = "";
        public static string AccountViewsOverride_AccountRegister { get; set; } = "";
        public static string AccountViewsOverride_AccountManage { get; set; } = "";
        internal static string User => _user;
        internal static string Password => _pwd;

        Func<string> _latestChecksum;

        protected RunningModelEcoSpaceBase(LoadedModel model, ObjectStore store) : base(model.TypeSystem, store)
        {
            Model = model;
            CreationChecksum = model.Checksum;
        }

        public LoadedModel Model { get; }
        public string CreationChecksum { get; }
        public string CodeDressingInfo => "No code dress in this stand-in";
        public bool DeactivatedAndDisposed { get; private set; }
        public string GetLatestAvailableChecksum() => _latestChecksum?.Invoke() ?? CreationChecksum;

        public static void SetUserCredentials(string user, string pwd)
        {
            _user = user;
            _pwd = pwd;
        }

        /// <summary>The model for a checksum, read on its first use; its view models and actions become the running ones.</summary>
        static LoadedModel ModelFor(string checksum, Func<byte[]> bytes)
        {
            lock (_models)
            {
                if (_models.TryGetValue(checksum, out var m)) return m;
                var b = bytes();
                m = LoadedModel.Load(checksum, b);
                _models[checksum] = m;
                LastLogFromCreationOfPrototypeTypeSystem = new StringBuilder()
                    .AppendLine("Type system created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " for checksum " + checksum)
                    .AppendLine(m.TypeSystem.AllClasses.Count + " classes, " + m.ViewModels.Count + " view models, " + m.Actions.GlobalActions.Count + " global actions");
                ViewModelDefinitionsInApplication.Register(typeof(RunningModelEcoSpace_A0), m.ViewModels, m.Actions, m.TypeSystem);
                Eco.MVC.StylesInModelCssGenerator.ReEvaluateNextTime();
                OnNewModelIsUsedForFirstTime?.Invoke(null, new OnNewModelIsUsedForFirstTimeArgs { Modlrfile = b });
                return m;
            }
        }

        static DefaultEcoSpace Take(LoadedModel model, int databaseId, Func<string> latest)
        {
            ActiveDatabaseID = databaseId;
            RunningModelEcoSpaceBase es = null;
            lock (_free)
                if (_free.TryGetValue(model.Checksum, out var stack) && stack.Count > 0)
                    es = stack.Pop();
            es ??= new AppCompleteGeneric.EcoSpace.PrototypeEcoSpace(model, ObjectStore.ForDatabase("A" + databaseId));
            es._latestChecksum = latest;
            RunningTypeSystem.SetLatestChecksumProvider("A" + databaseId, latest);
            return es;
        }

        /// <summary>A space for the model the model server holds now.</summary>
        public static DefaultEcoSpace Borrow(string checksum, Func<byte[]> getModlrFile, string codeDressOverridePath, string dataDirectory, string[] codeDressAssemblies)
        {
            var model = ModelFor(checksum, getModlrFile);
            var es = Take(model, 0, () => AppCompleteGeneric.ACApplication.LatestChecksumOnServer("A0") ?? checksum);
            if (!MDriven.Net.Http.RealtimeStateSubscriberService.SkipSignalR)
                es.RegisterEcoService<MDriven.Net.Http.IRealtimeStateSubscriberService>(new MDriven.Net.Http.RealtimeStateSubscriberServiceImpl(es.Cache.Store, () => File.GetLastWriteTime(AppCompleteGeneric.ACApplication.FileFor("A0"))));
            return es;
        }

        /// <summary>
        /// A space for the model file in prototype mode; in designer mode the model comes from the designer's
        /// model layer through the rebel file handler.
        /// </summary>
        public static DefaultEcoSpace BorrowEqvivalentForLocalPrototyping(string checksum, byte[] modelBytes, int databaseId, string prototypePath, string dataDirectory)
        {
            Func<byte[]> bytes = () => modelBytes ?? ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams.DesignerModelBytes(prototypePath);
            var model = ModelFor(checksum, bytes);
            Func<string> latest = DESIGNERMODE ? () => checksum : () => File.GetLastWriteTime(prototypePath).Ticks.ToString();
            return Take(model, databaseId, latest);
        }

        /// <summary>A returned space forgets its objects and waits for the next borrower of the same model.</summary>
        public static void ReturnEcoSpace(DefaultEcoSpace es)
        {
            if (!(es is RunningModelEcoSpaceBase r)) return;
            r.AllowDeactivateDirty = true;
            r.Active = false;
            r.AllowDeactivateDirty = false;
            lock (_free)
            {
                if (!_free.TryGetValue(r.CreationChecksum, out var stack))
                    _free.Add(r.CreationChecksum, stack = new Stack<RunningModelEcoSpaceBase>());
                if (stack.Count < TheCountOfFreeEcoSpacesToSave)
                    stack.Push(r);
                else
                    r.DeactivatedAndDisposed = true;
            }
        }

        /// <summary>The model of a model file as a model layer, for changing the model itself.</summary>
        public static ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams GetModelLayerForACApplicationVersion(byte[] modlr, string tempPath, AppCompleteGeneric.ServerMode mode)
        {
            var es = new ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams(new Eco.ModelLayer.TypeDictionary(), null, null);
            es.Active = true;
            Modlr.Logic.ModlrFileHandler.LoadModlrFile(es, new MemoryStream(modlr), true, false, "");
            return es;
        }

        /// <summary>Readies a space for the turnkey pool: it is active and its singletons exist.</summary>
        public void Init(bool viewModelsHasChanged)
        {
            Active = true;
        }
    }

    public class RunningModelEcoSpace_A0 : RunningModelEcoSpaceBase
    {
        public RunningModelEcoSpace_A0(LoadedModel model, ObjectStore store) : base(model, store) { }
    }
}

namespace AppCompleteGeneric.EcoSpace
{
    /// <summary>The space of app slot A0 as the turnkey server runs it.</summary>
    public class PrototypeEcoSpace : EcoSpaceGenericx.RunningModelEcoSpace_A0
    {
        public PrototypeEcoSpace(EcoSpaceGenericx.LoadedModel model, ObjectStore store) : base(model, store) { }
        public string CodeDressing => "None";
        public DateTime CodeDressingLatestCodeChangeTime => DateTime.MinValue;
    }
}

namespace AppCompleteGeneric
{
    public enum ServerMode { AdminWorker, Turnkey, Standalone }

    public class ACVersion
    {
        public byte[] ModlrFile { get; internal set; }
    }

    /// <summary>An app slot of the model server and the model version it runs.</summary>
    public class ACApplication
    {
        public string DatabaseIdentity { get; internal set; }
        internal string File;
        public ACVersion CurrentVersion => new ACVersion { ModlrFile = System.IO.File.ReadAllBytes(File) };
        public string GetCurrentCheckSumstring() => System.IO.File.GetLastWriteTime(File).Ticks.ToString();

        internal static string FileFor(string databaseIdentity) =>
            Path.Combine(Eco.MVC.MapPathService.GetDataDirectory(), "ModelServer", databaseIdentity + ".model.xml");

        internal static string LatestChecksumOnServer(string databaseIdentity)
        {
            var f = FileFor(databaseIdentity);
            return System.IO.File.Exists(f) ? System.IO.File.GetLastWriteTime(f).Ticks.ToString() : null;
        }

        public static ACApplication GetFromDatabaseIdentity(AppCompleteAdminEcoSpace admin, int databaseId)
        {
            var id = "A" + databaseId;
            var f = FileFor(id);
            return System.IO.File.Exists(f) ? new ACApplication { DatabaseIdentity = id, File = f } : null;
        }

        public static ACApplication GetStartedAndRunningFromDatabaseIdentity(AppCompleteAdminEcoSpace admin, int databaseId) =>
            GetFromDatabaseIdentity(admin, databaseId) ?? throw new Exception("The model server has no model in app slot A" + databaseId);
    }

    /// <summary>
    /// A session with the model server. Its object space holds one ACApplication per model file in
    /// App_Data/ModelServer, so the admin queries the code makes run on it.
    /// </summary>
    public class AppCompleteAdminEcoSpace : Eco.Handles.EcoSpace
    {
        static string _user, _pwd;
        const string AdminModel = "<Model><Class Name='ACApplication'><Attribute Name='DatabaseIdentity' Type='String'/></Class></Model>";

        AppCompleteAdminEcoSpace() : base(ModelFile.LoadTypeSystem(XDocument.Parse(AdminModel), 1), new ObjectStore())
        {
            Active = true;
            var dir = Path.Combine(Eco.MVC.MapPathService.GetDataDirectory(), "ModelServer");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.model.xml"))
                {
                    var o = Cache.CreateNew((IClass)TypeSystem.GetClassifierByName("ACApplication"));
                    o.Properties["DatabaseIdentity"].SetValue(Path.GetFileName(f).Replace(".model.xml", ""));
                }
        }

        public override object CreateWrapper(EcoObject o)
        {
            var id = o.Properties["DatabaseIdentity"].GetValue<string>();
            return new ACApplication { DatabaseIdentity = id, File = ACApplication.FileFor(id) };
        }

        public static void SetUserCredentials(string user, string pwd)
        {
            _user = user;
            _pwd = pwd;
        }

        /// <summary>
        /// Logs in to the model server. The server's accounts are in App_Data/ModelServer/users.xml
        /// (&lt;Users&gt;&lt;User Name="" Password=""/&gt;&lt;/Users&gt;); a wrong user or password is refused.
        /// </summary>
        public static AppCompleteAdminEcoSpace Borrow(bool dummy)
        {
            var users = Path.Combine(Eco.MVC.MapPathService.GetDataDirectory(), "ModelServer", "users.xml");
            if (!System.IO.File.Exists(users))
                throw new Exception("No model server answers: " + users + " not found");
            var ok = XDocument.Load(users).Root.Elements("User").Any(u => (string)u.Attribute("Name") == _user && (string)u.Attribute("Password") == (_pwd ?? ""));
            if (!ok) throw new Exception("Login to the model server failed for " + _user);
            return new AppCompleteAdminEcoSpace();
        }

        public static void BorrowedReturn(AppCompleteAdminEcoSpace es) { }
        public static void BorrowedReturnAndDestruct(AppCompleteAdminEcoSpace es) => es?.Dispose();
        public static string BuildDate() => System.IO.File.GetLastWriteTime(typeof(AppCompleteAdminEcoSpace).Assembly.Location).ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Checks what the portal pushes: the signature is the portal's RSA signature (SHA-256, PKCS#1, Base64)
    /// of the settings text, verified with the portal's public key in App_Data/PortalPublicKey.pem.
    /// Without that key nothing verifies.
    /// </summary>
    public static class CommonPortalAccessFunctions
    {
        public static bool Verify(string message, string signature)
        {
            var keyFile = Path.Combine(Eco.MVC.MapPathService.GetDataDirectory(), "PortalPublicKey.pem");
            if (message == null || string.IsNullOrEmpty(signature) || !System.IO.File.Exists(keyFile)) return false;
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(System.IO.File.ReadAllText(keyFile));
                return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
