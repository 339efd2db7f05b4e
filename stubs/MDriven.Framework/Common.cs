// Stand-in for the framework's common support layer (AppCompleteGenericCommon, Eco.Logging, Eco.Support,
// Eco.Exceptions, Eco.Interfaces): central logging hook, server urls, the args file in App_Data, file
// mirroring, checksums, locks, trace origins and memory tracking over Microsoft.IO.RecyclableMemoryStream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Eco.Logging;

namespace AppCompleteGenericCommon
{
    public static class Common
    {
        static string _applicationServerUrl = "";
        static string _mdrivenServerUrl = "";

        /// <summary>Every central log line goes through this hook; the host decides where it ends up.</summary>
        public static event EventHandler<LoggingEventArgs> LoggingHook;

        public static bool ShutDownAndKillEverything { get; set; }

        public static void CentralLogging(string message) => CentralLogging(message, null, false);
        public static void CentralLogging(Exception e) => CentralLogging(e?.Message, e, false);
        public static void CentralLogging(string message, Exception e) => CentralLogging(message, e, false);

        public static void CentralLogging(string message, Exception e, bool debug)
        {
            var hook = LoggingHook;
            if (hook != null)
                hook(null, new LoggingEventArgs { Message = message, E = e, Debug = debug });
            else
                Console.WriteLine(message + (e != null ? " " + e.Message : ""));
        }

        /// <summary>
        /// With no command line arguments, App_Data/args.txt (one argument per line, # starts a comment)
        /// supplies them; given arguments are used as they are.
        /// </summary>
        public static string[] ConsiderArgsInAppDataFile(string[] args)
        {
            if (args != null && args.Length > 0)
                return args;
            var file = Path.Combine(Directory.GetCurrentDirectory(), "App_Data", "args.txt");
            if (!File.Exists(file))
                return args ?? new string[0];
            return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
        }

        /// <summary>Stored with a trailing slash, so callers append relative paths directly.</summary>
        public static void SetApplicationServerUrl(string url)
        {
            _applicationServerUrl = string.IsNullOrEmpty(url) || url.EndsWith("/") ? url ?? "" : url + "/";
        }

        public static string GetApplicationServerUrl() => _applicationServerUrl;

        public static void SetMDrivenServerUrl(string url)
        {
            _mdrivenServerUrl = string.IsNullOrEmpty(url) || url.EndsWith("/") ? url ?? "" : url + "/";
        }

        public static string GetMDrivenServerUrl() => _mdrivenServerUrl;

        /// <summary>"A0" gives 0, "A12" gives 12: the number after the slot letter.</summary>
        public static int GetDatabaseIdFromString(string databaseId)
        {
            if (string.IsNullOrEmpty(databaseId))
                return 0;
            int.TryParse(new string(databaseId.Where(char.IsDigit).ToArray()), out var result);
            return result;
        }

        /// <summary>Copies every file below source into target, keeping the folder structure; lines tell what was copied.</summary>
        public static void MirrorFilesFrom(string source, string target, out List<string> lines)
        {
            lines = new List<string>();
            if (!Directory.Exists(source))
            {
                lines.Add("Source folder not found: " + source);
                return;
            }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, file);
                var to = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
                lines.Add("Copied " + relative);
            }
        }

        /// <summary>The checksum of the bytes and the one recorded in the file from the last time.</summary>
        public static void ChecksumByteArray_Read(ref byte[] bytes, out string checksum, out string oldchecksum, string checksumFilePath)
        {
            checksum = Convert.ToHexString(SHA256.HashData(bytes ?? new byte[0]));
            oldchecksum = File.Exists(checksumFilePath) ? File.ReadAllText(checksumFilePath).Trim() : "";
        }

        public static void ChecksumByteArray_Write(string checksum, string checksumFilePath)
        {
            File.WriteAllText(checksumFilePath, checksum);
        }

        public static Eco.ModelLayer.TypeDictionary LoadTypeDictionary() => new Eco.ModelLayer.TypeDictionary();
    }

    /// <summary>Library trace messages are handed to this action when set.</summary>
    public static class CommonLogHook
    {
        public static Action<string> LoggerAction { get; set; }
    }
}

namespace Eco.Logging
{
    public class LoggingEventArgs : EventArgs
    {
        public bool Debug { get; set; }
        public string Message { get; set; }
        public Exception E { get; set; }
    }

    public enum TraceCategory { Info, Warning, Error, Sql, Ocl }

    public class TraceEventArgs : EventArgs
    {
        public TraceCategory Category { get; set; }
        public string Message { get; set; }
    }

    public class EcoListener
    {
        public static EcoListener Singleton { get; } = new EcoListener();
        public event EventHandler<TraceEventArgs> OnTraceLog;

        public void Trace(TraceCategory category, string message)
        {
            OnTraceLog?.Invoke(this, new TraceEventArgs { Category = category, Message = message });
        }
    }

    public static class EcoLogSwitches
    {
        public static bool WebDebugPrint { get; set; }
    }
}

namespace Eco.Exceptions
{
    public class EcoOclErrorException : Exception
    {
        public EcoOclErrorException(string message, string expression) : base(message + " in: " + expression)
        {
            Expression = expression;
        }
        public string Expression { get; }
    }
}

namespace Eco.Interfaces
{
    public static class VersionInfo
    {
        public static DateTime ThisVersionDateTime => File.GetLastWriteTime(typeof(VersionInfo).Assembly.Location);
    }
}

namespace Eco.DataRepresentation
{
    public class Datablock { }
    public class ObjectContents { }
    public class ObjectIdCollection { }
    public class SingleAssociationEnd { }
    public class IndirectSingleAssociationEnd { }
    public class MultiAssociationEnd { }
    public class IndirectMultiAssociationEnd { }
    public class ObjectIdList { }
}

namespace Eco.Support
{
    public static class TypeSupport
    {
        public static bool IsNullable(Type t) => t != null && (!t.IsValueType || Nullable.GetUnderlyingType(t) != null);
        public static Type StripNullable(Type t) => t == null ? null : Nullable.GetUnderlyingType(t) ?? t;
    }

    /// <summary>A reader/writer lock whose write entries name their caller for diagnostics.</summary>
    public class ReaderWriterLockReporting
    {
        readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public string LastWriter { get; private set; }

        public void EnterReadLock() => _lock.EnterReadLock();
        public void ExitReadLock() => _lock.ExitReadLock();
        public void EnterUpgradeableReadLock() => _lock.EnterUpgradeableReadLock();
        public void ExitUpgradeableReadLock() => _lock.ExitUpgradeableReadLock();
        public void EnterWriteLock() => EnterWriteLock("");
        public void EnterWriteLock(string who)
        {
            _lock.EnterWriteLock();
            LastWriter = who;
        }
        public void ExitWriteLock() => _lock.ExitWriteLock();
    }

    /// <summary>Names the origin of the work done inside the using block, for the trace log.</summary>
    public sealed class TraceOrigin : IDisposable
    {
        [ThreadStatic] static Stack<Func<string>> _origins;
        public TraceOrigin(Func<string> origin)
        {
            (_origins ??= new Stack<Func<string>>()).Push(origin);
        }
        public static string Current => _origins != null && _origins.Count > 0 ? _origins.Peek()() : "";
        public void Dispose() => _origins?.Pop();
    }

    /// <summary>
    /// Inside the using block, objects that become dirty are saved when the block ends, if autosave is on.
    /// </summary>
    public sealed class PotentialAutoSave : IDisposable
    {
        readonly Eco.Handles.EcoSpace _es;
        readonly bool _autoSave;
        readonly HashSet<Eco.ObjectRepresentation.EcoObject> _before;
        public PotentialAutoSave(Eco.Handles.EcoSpace es, bool autoSave)
        {
            _es = es;
            _autoSave = autoSave && es != null;
            if (_autoSave)
                _before = new HashSet<Eco.ObjectRepresentation.EcoObject>(es.Cache.DirtyObjects());
        }
        public void Dispose()
        {
            if (!_autoSave)
                return;
            var newdirty = _es.Cache.DirtyObjects().Where(o => !_before.Contains(o)).Cast<Eco.ObjectRepresentation.IObject>().ToList();
            if (newdirty.Count > 0)
                _es.Persistence.UpdateDatabaseWithList(new Eco.ObjectRepresentation.ObjectList(_es, null, newdirty));
        }
    }

    public static class MDrivenEncrypt
    {
        /// <summary>AES with a key derived from the secret; the result is Base64 of IV and cipher text.</summary>
        public static string EncryptString(string secret, string text)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret ?? ""));
            aes.GenerateIV();
            var plain = Encoding.UTF8.GetBytes(text ?? "");
            var cipher = aes.EncryptCbc(plain, aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string DecryptString(string secret, string encrypted)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(secret ?? ""));
            var all = Convert.FromBase64String(encrypted);
            return Encoding.UTF8.GetString(aes.DecryptCbc(all.Skip(16).ToArray(), all.Take(16).ToArray()));
        }
    }

    public static class MemoryTracking
    {
        public static bool TrackDisposeLifecycle { get; set; }
        public static bool CollectInstantiationStackTrace { get; set; }
    }

    public static class FinalizationDebugger<T>
    {
        public static bool RunProperDispose { get; set; }
    }

    /// <summary>The shared pooled memory stream manager, with a usage report.</summary>
    public class ReportingRecyclableMemoryStreamManager
    {
        public static ReportingRecyclableMemoryStreamManager Singleton { get; } = new ReportingRecyclableMemoryStreamManager();
        public Microsoft.IO.RecyclableMemoryStreamManager MemoryStreamManager { get; } = new Microsoft.IO.RecyclableMemoryStreamManager();
        public bool CollectReport { get; set; }

        public override string ToString()
        {
            var m = MemoryStreamManager;
            return $"Small pool: {m.SmallPoolInUseSize} in use, {m.SmallPoolFreeSize} free. Large pool: {m.LargePoolInUseSize} in use, {m.LargePoolFreeSize} free.";
        }
    }
}
