/*
 * Writes messages and exceptions through a log4net logger named "Turnkey". The static constructor
 * attaches it to Common.LoggingHook and to view-model execution exceptions. The first
 * CentralLogging call configures log4net from XML, hooks Eco trace events and records the file
 * name of each root FileAppender, which GettheLogfilesOnTheServer then exposes. Exceptions are
 * logged at Error level with any OCL expression and a demystified stack trace. Other messages go
 * to Debug or Info, depending on the debug flag.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using Eco.Support;
using Eco.ViewModel.Runtime;
using System.Diagnostics;
using Eco.ObjectRepresentation;
using Eco.Handles;
using Eco.MVC;
using TurnkeyInterfaces;
using System.Data.OleDb;
using System.Data.SqlClient;
using MDriven.ASPNETIdentity;
using Eco.Services;

using AppCompleteGeneric.EcoSpace;

using log4net;
using AppCompleteGenericCommon;

namespace StreamingAppGenericAPIAndControllers
{
  public class LogUsageTurnkey
  {
    private static readonly ILog log = LogManager.GetLogger("Turnkey");
    /// <summary>
    /// Set to true on the first CentralLogging call, before configuring, so the setup block runs
    /// once per process.
    /// </summary>
    private static bool loginitdone = false;
    /// <summary>
    /// Collects appender file names and also serves as the lock object for one-time setup.
    /// </summary>
    private static List<string> _theLogfilesOnTheServer = new List<string>();

    static LogUsageTurnkey()
    {
      AppCompleteGenericCommon.Common.LoggingHook += CentralLogging;

      Eco.ViewModel.Runtime.ViewModel.OnExecuteException += ViewModel_OnExecuteException;
    }
    private static void ViewModel_OnExecuteException(object sender, Eco.ViewModel.Runtime.ViewModel.OnExecuteExceptionArgs e)
    {
      CentralLogging(sender, new LoggingEventArgs() { Debug = true, Message = e.Intro, E = e.ex });
    }
    /// <summary>
    /// Adapts the LoggingHook event signature and forwards message, exception and debug flag to the
    /// three-argument overload.
    /// </summary>
    public static void CentralLogging(object sender, LoggingEventArgs args)
    {
      if (args.Debug)
        CentralLogging(args.Message, args.E, args.Debug);
      else
        CentralLogging(args.Message, args.E, args.Debug);
    }

    public static void CentralLogging(string message, Exception e, bool debug)
    {
      // Under a lock, so a second caller waits until log4net is set up.
      lock (_theLogfilesOnTheServer)
      if (!loginitdone)
      {
        loginitdone = true;
        //Logging always on - must be here since api calls are handled here 
        Eco.Logging.EcoListener.Singleton.OnTraceLog -= Singleton_OnTraceLog;
        Eco.Logging.EcoListener.Singleton.OnTraceLog += Singleton_OnTraceLog;

        log4net.Config.XmlConfigurator.Configure();
        log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
        foreach (log4net.Appender.IAppender appender in hierarchy.Root.Appenders)
        {
            if (appender is log4net.Appender.FileAppender)
            {
                log4net.Appender.FileAppender fileAppender = (log4net.Appender.FileAppender)appender;
                string fileName = fileAppender.File;
                _theLogfilesOnTheServer.Add(fileName);
                // ActivateOptions makes the file appender apply its current settings.
                fileAppender.ActivateOptions();
            }
        }
      }

      if (e != null)
      {
        string ee = "";
        // For OCL errors, the failing expression is appended after a line break so it appears in
        // the log entry.
        if (e is Eco.Exceptions.EcoOclErrorException) {
          ee = ee + Environment.NewLine + (e as Eco.Exceptions.EcoOclErrorException).Expression;
        }

        string stacktrace = "";
        // StackTrace is null for an exception that was never thrown, so "Not available." is logged
        // instead.
        if (e.StackTrace != null)
          stacktrace = e.ToStringDemystified();
        else
          stacktrace = "Not available.";
        log.Error("EXCEPTION: " + message + Environment.NewLine + ee + Environment.NewLine + "CALLSTACK:" + Environment.NewLine + stacktrace);
      }
      else
      {
        // Without an exception, the debug flag alone chooses the level. Trace events and
        // view-model exceptions arrive as debug.
        if (debug)
          log.Debug(message);
        else
          log.Info(message);
      }

    }

    private static void Singleton_OnTraceLog(object sender, Eco.Logging.TraceEventArgs e)
    {
      // Eco trace events are logged at debug level, prefixed with their category.
      CentralLogging(e.Category.ToString() + " " + e.Message, null, true);
    }

    private static string HtmlSafe(string s)
    {
      // Ampersand is replaced first so the entities added next are not escaped again; "a<b&c"
      // becomes "a&lt;b&amp;c".
      return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    public static void InitLogPath(string p)
    {
        // Stores the path in log4net's global context as LogFilePath, where layouts can read it by
        // that name.
        log4net.GlobalContext.Properties["LogFilePath"] = p;
    }

    public static List<string> GettheLogfilesOnTheServer()
    {
       // Returns the live list, not a copy.
       return _theLogfilesOnTheServer;
    }
  }

}
