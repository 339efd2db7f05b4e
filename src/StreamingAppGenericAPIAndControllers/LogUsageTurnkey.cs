/*
 * Sends log messages from three sources into one log4net logger named "Turnkey": the common
 * logging hook, view-model execution errors and the object framework's trace listener. The first
 * call to CentralLogging sets up log4net from a config file in the current directory, subscribes
 * to trace events and records the paths of the file appenders. Exceptions are written at Error
 * level with the message, any OCL expression and a demystified stack trace. Other messages go to
 * Debug or Info according to the flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System.Collections.Generic;
using Eco.Logging;
using Eco.ViewModel.Runtime;
using AppCompleteGenericCommon;
using System.Diagnostics.CodeAnalysis;

namespace StreamingAppGenericAPIAndControllers
{
    public class LogUsageTurnkey
    {
        private static readonly ILog log = log4net.LogManager.GetLogger("Turnkey");
        /// <summary>
        /// Set once log4net has been configured; read and written only under the lock on the log
        /// file list.
        /// </summary>
        static bool loginitdone;
        /// <summary>
        /// Doubles as the lock object for set-up and as the list of file appender paths that
        /// GettheLogfilesOnTheServer returns.
        /// </summary>
        static List<string> _theLogfilesOnTheServer = new List<string>();
        /// <summary>
        /// Subscribing here means both event sources reach CentralLogging from the first use of
        /// this type.
        /// </summary>
        static LogUsageTurnkey()
        {
            loginitdone = false;
            Common.LoggingHook += CentralLogging;
            ViewModel.OnExecuteException += ViewModel_OnExecuteException;
        }

        private static void ViewModel_OnExecuteException(object sender, ViewModel.OnExecuteExceptionArgs e)
        {
            CentralLogging(sender, new LoggingEventArgs { Debug = true, Message = e.Intro, E = e.ex});
        }

        /// <summary>
        /// Unpacks the event args into the string overload and passes the debug flag through
        /// unchanged.
        /// </summary>
        public static void CentralLogging(object sender, LoggingEventArgs args)
        {
         
            if (args.Debug)
                CentralLogging(args.Message, args.E, args.Debug);
            else
            {
                CentralLogging(args.Message, args.E, args.Debug);
            }
        }
        public static void CentralLogging(string message,Exception e, bool debug)
        {
            // Under a lock, so a second caller waits until log4net is set up.
            lock (_theLogfilesOnTheServer)
            if (!loginitdone)
            {
                // Set before configuring, so set-up is never tried twice even if configuration
                // throws. The lock guards only this if block, and the writing further down runs
                // outside it.
                loginitdone = true;
                // Removing the handler before adding it keeps trace events from being logged
                // twice.
                EcoListener.Singleton.OnTraceLog -= Singleton_OnTraceLog;
                EcoListener.Singleton.OnTraceLog += Singleton_OnTraceLog;
                // Configures the repository of the entry assembly, which is where the static
                // Turnkey logger lives by default.
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly());
                XmlConfigurator.Configure(hierarchy, new FileInfo("StreaminAppCoreWebApp.config"));
                foreach (var item in hierarchy.Root.Appenders)
                {
                    if (item is log4net.Appender.FileAppender)
                    {
                        log4net.Appender.FileAppender fa = (item as log4net.Appender.FileAppender);
                        _theLogfilesOnTheServer.Add(fa.File);
                        // Stores each file appender's path and reactivates it so it opens its file
                        // with the loaded options.
                        fa.ActivateOptions();
                    }
                }
            }
            if (e != null)
            {
                string exceptiontext = "";
                if (e is Eco.Exceptions.EcoOclErrorException)
                {
                    // For OCL errors the failing expression is appended on its own line.
                    exceptiontext += System.Environment.NewLine + (e as Eco.Exceptions.EcoOclErrorException).Expression;
                }
                string stackTrace = "";
                // StackTrace is null for an exception that was never thrown, and then the
                // placeholder text is logged instead.
                if (e.StackTrace != null)
                    stackTrace = e.ToStringDemystified();
                else
                    stackTrace = "Not available.";
                // For a plain exception, exceptiontext is empty, so the output is "EXCEPTION:
                // msg", a blank line, "CALLSTACK:" and the trace. An OCL error puts its expression
                // where the blank line would be.
                log.Error(String.Format("EXCEPTION: {0}{1}{2}{1}CALLSTACK:{1}{3}", message, System.Environment.NewLine, exceptiontext, stackTrace));
            }
            else
            {
                if (debug)
                    log.Debug(message);
                else
                    log.Info(message);
            }
        }
        private static void Singleton_OnTraceLog(object sender, TraceEventArgs e)
        {
            // Trace events are written at Debug level, prefixed with their category.
            CentralLogging(e.Category.ToString() + " " + e.Message, null,true);
        }
        private static string HtmlSafe(string s)
        {
            //this is needed because the log is served as html
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
        public static void InitLogPath(string p)
        {
            log4net.GlobalContext.Properties["LogFilePath"] = p;
        }

    /// <summary>
    /// Returns the live list itself, which set-up fills on the first log call.
    /// </summary>
    public static List<string> GettheLogfilesOnTheServer()
        {
            return _theLogfilesOnTheServer;
        }
    }
}
