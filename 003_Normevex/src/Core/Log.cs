/*
 * Filters log messages by a minimum level, batches consecutive same-level messages and forwards
 * each batch to log4net, while echoing every accepted message to Trace at once. The At* and It
 * methods all end in Write, which tags the text with caller file, member and line. Write flushes
 * the batch when the level changes, its size limit is reached or 25 seconds pass, so buffered text
 * leaves only during a later Write. The It and Lap helpers time work and choose a level from the
 * elapsed time. The static constructor configures log4net first, and a drive detector can redirect
 * the front-panel log file to a removable drive.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using log4net.Util;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Updates;
using ImageUtilities = Normevex.Core.Updates.ImageUtilities;

namespace Normevex.Core
{
    public static class Log
    {
        /// <summary>
        /// Pattern FormatMessage uses for the offset timestamp when IsTimeOffset is set; batch
        /// lines use their own pattern in Log4NetFormat.
        /// </summary>
        public const string DateFormat = "MM-dd-yyyy HH:mm:ss.ff";
        /// <summary>
        /// Separator FormatMessage places between the message, caller file, member and line.
        /// </summary>
        public const string Deliminator = "| ";
        public const char DeliminatorChar = '|';
        /// <summary>
        /// Elapsed-time tiers read by LogTimedMessage, tested from the top down with strict
        /// greater-than: above 3000 ms is an error, above 2000 a warning, above 150 info, above 50
        /// the caller's level, and 50 or less is not logged.
        /// </summary>
        public const double ErrorThresholdMilliSeconds = 3000; // milliseconds
        public const double WarningThresholdMilliSeconds = 2000;
        public const double InfoThresholdMilliSeconds = 150;
        public const double MinimumThresholdMilliSeconds = 50;
        /// <summary>
        /// Started once by the static constructor and never reset, so every Start and Lap key
        /// records points on one shared timeline.
        /// </summary>
        static readonly Stopwatch Watch = new Stopwatch();
        /// <summary>
        /// Minimum level: Write and It drop anything whose level compares below it. It is changed
        /// only through SetAt.
        /// </summary>
        static LogAt tolerance = LogAt.Debug;
        static RemovableDriveDetector _deviceDetector;
        /// <summary>
        /// When not empty, GetAppId adds it in brackets to every batched line.
        /// </summary>
        public static string AppId = string.Empty;
        /// <summary>
        /// Controls whether each new batch starts with a level header line; when false a batch
        /// begins as null.
        /// </summary>
        public static bool IsDebug = true;
        static bool isNamedLog = true;

        /// <summary>
        /// The host sets this to false before first use to log to a plugin file. Setting it runs
        /// the static constructor first, which configures the named log, so a change configures
        /// the log again for the new choice.
        /// </summary>
        public static bool IsNamedLog
        {
            get { return isNamedLog; }
            set
            {
                // Returning on an unchanged value avoids configuring log4net a second time for the
                // same choice.
                if ( isNamedLog == value )
                    return;

                isNamedLog = value;
                ConfigureLog();
            }
        }
        /// <summary>
        /// When true, FormatMessage prefixes each message with the local time shifted by
        /// TimeOffset.
        /// </summary>
        public static bool IsTimeOffset = false;
        public static TimeSpan TimeOffset;
        /// <summary>
        /// Set to the directory of the redirected front-panel log file once SetFrontPanelLogPath
        /// finds its appender.
        /// </summary>
        public static string LogPath = string.Empty;
        /// <summary>
        /// Per-level batch sizes that adjustLogCollectionSeverity copies into maxCollectionVolume
        /// when the level changes; errors use 1, so each error after the first flushes the one
        /// before it.
        /// </summary>
        public static int maxErrorCollectionVolume = 1;
        public static int maxWarningCollectionVolume = 10;
        public static int maxInfoCollectionVolume = 25;
        public static int maxDebugCollectionVolume = 100;
        /// <summary>
        /// Size limit of the batch currently being filled; Write flushes once messageVolume reaches
        /// it.
        /// </summary>
        public static int maxCollectionVolume = 1;

        /// <summary>
        /// Subscribes to later insertions, then handles a drive that is already present, so a card
        /// inserted before startup is used too; only the first ready drive is handled, with a null
        /// sender.
        /// </summary>
        public static void SetDeviceDetector(RemovableDriveDetector detector)
        {
            _deviceDetector = detector;
            _deviceDetector.ReadyRemovableDriveInserted += RemovableDeviceInserted;
            var readyDrives = detector.GetReadyRemovableDrives();
            readyDrives.Any().If( () =>
            {
                RemovableDeviceInserted( null, readyDrives.First() );
            });
        }

        /// <summary>
        /// Points the front-panel log at the drive root and copies local log files from D:\ onto
        /// the drive; failures are shown through the notifier and logged rather than thrown back to
        /// the detector.
        /// </summary>
        static void RemovableDeviceInserted( object sender, DriveInfo readyRemovableDrive )
        {
            try
            {
                if ( readyRemovableDrive.IsNotNull() )
                {
                    // The name comes from the LogName property set by ConfigureLog, falling back
                    // to FrontPanel; for LogName UI_Log and drive E:\ the file becomes
                    // E:\UI_Log.log.
                    var displayName = GlobalContext.Properties["LogName"] as string;
                    var logName = displayName.IsNullOrEmpty() ? "FrontPanel" : (string)GlobalContext.Properties["LogName"];

                    SetFrontPanelLogPath( Path.Combine( readyRemovableDrive.Name, logName + ".log" ) );
                    MoveFrontPanelLocalLogsToSDCard( readyRemovableDrive.Name, @"D:\" );
                }
            }
            catch ( Exception ex )
            {
                Client.UI.Notifier.Notify += "Failed to handle RemovableDeviceInserted";
                Client.UI.Notifier.ShowNotification = true;
                ex.Log( "Failed to handle RemovableDeviceInserted" );
            }
        }

        /// <summary>
        /// Copies on a background task. The destination must be a ready removable drive whose
        /// volume label contains DEBUG and whose root equals destinationRoot, otherwise nothing
        /// happens. Only top-level files of sourceDrive are scanned, and a file is copied into the
        /// FPDEBUG folder when its path contains FrontPanelLocal or LWT, overwriting an existing
        /// copy.
        /// </summary>
        static void MoveFrontPanelLocalLogsToSDCard( string destinationRoot, string sourceDrive )
        {
            Task.Factory.StartAction(() =>
                                     {
                                         try
                                         {
                                             // Without a notifier there is nowhere to report
                                             // progress, so the whole copy is skipped.
                                             if ( Client.UI.Notifier.IsNull() )
                                                 return;

                                             var drive = DriveInfo.GetDrives()
                                                                  .FirstOrDefault( di => di.IsReady && di.DriveType == DriveType.Removable && di.VolumeLabel.Contains( "DEBUG" ) && di.Name == destinationRoot );

                                             if (drive.IsNotNull())
                                             {
                                                 var debugFolder = Path.Combine( drive.Name, "FPDEBUG" );
                                                 if ( !Directory.Exists( debugFolder ) )
                                                 {
                                                     Directory.CreateDirectory( debugFolder );
                                                 }

                                                 var files = Directory.EnumerateFiles( sourceDrive );

                                                 Client.UI.Update( () =>
                                                 {
                                                     // The notifier texts are keys passed to
                                                     // StringExtensions.Translate.
                                                     Client.UI.Notifier.Notify = StringExtensions.Translate( "CopyingLogFiles" );
                                                     Client.UI.Notifier.ShowNotification = true;
                                                 } );

                                                 foreach ( var fileName in files )
                                                 {
                                                     if ( fileName.Contains( "FrontPanelLocal" ) || fileName.Contains( "LWT" ) )
                                                     {
                                                         var destFileName = debugFolder + "\\" + Path.GetFileName( fileName );
                                                         File.Copy( fileName, destFileName, true );
                                                     }
                                                 }

                                                 Client.UI.Update( () =>
                                                 {
                                                     Client.UI.Notifier.Notify = StringExtensions.Translate( "LogFilesCopied" );
                                                     Client.UI.ShowCurrentMessage( 4000 );
                                                 } );
                                             }
                                         }
                                         catch ( Exception ex )
                                         {
                                             // A failure partway through leaves already copied
                                             // files in place and reports the exception message.
                                             Client.UI.Update( () =>
                                                              {
                                                                  Client.UI.Notifier.Notify = Environment.NewLine + StringExtensions.Translate( "SDLogFileCopyFailed" ) + Environment.NewLine + ex.Message;
                                                                  Client.UI.ShowCurrentMessage( 4000 );
                                                              } );
                                         }
                                     } );
        }

        /// <summary>
        /// Appends a start banner to D:\LWT.log on front-panel devices only; any failure is
        /// swallowed, so writing the banner cannot stop startup.
        /// </summary>
        public static void LogFrontPanelLWTStartup()
        {
            try
            {
                if ( ImageUtilities.IsFrontPanel() )
                {
                    using ( TextWriter tw = new StreamWriter( "D:\\LWT.log", true ) )
                    {
                        tw.WriteLine( Environment.NewLine + "---------- FRONT PANEL STARTED ----------" + Environment.NewLine );
                    }
                }
            }
            catch ( Exception ) {}
        }

        /// <summary>
        /// Writes an exception to the same D:\LWT.log file on front-panel devices, swallowing
        /// errors from the write itself.
        /// </summary>
        public static void LogFrontPanelLWTException( Exception ex )
        {
            try
            {
                if ( ImageUtilities.IsFrontPanel() )
                {
                    using ( TextWriter tw = new StreamWriter( "D:\\LWT.log", true ) )
                    {
                        LWTLog( ex, "APPLICATION EXCEPTION: " + Environment.NewLine + Environment.NewLine, tw );
                    }
                }
            }
            catch ( Exception ) {}
        }

        /// <summary>
        /// Writes one entry for ex and does nothing for null. Newlines in the stack trace become
        /// colons, so the trace follows the Trace: header on a single line. A one-line marker
        /// containing message follows for each inner exception of an AggregateException, or once
        /// for any other inner exception. A FaultException without an inner exception gets a line
        /// with its fault code name instead.
        /// </summary>
        static void LWTLog( Exception ex, string message, TextWriter tw)
        {
            if ( ex.IsNull() )
                return;

            var trace = string.Empty;
            if ( ex.StackTrace.IsNotNull() )
            {
                trace = ex.StackTrace.Replace( '\n', ':' );
            }

            var source = message + " [" + ex.GetType() + "] " + ex.Message;

            if ( !string.IsNullOrEmpty( trace ) )
            {
                source = source + "\nTrace: \n" + trace;
            }

            tw.WriteLine( source );

            AggregateException aggregateEx = ex as AggregateException;
            if ( aggregateEx != null )
            {
                foreach ( var inner in aggregateEx.InnerExceptions )
                {
                    tw.WriteLine( "Inner Exception(s): " + message );
                }
            }
            else if ( ex.InnerException.IsNotNull() )
            {
                tw.WriteLine( "Inner Exception: " + message );
            }
            else
            {
                var faultEx = ex as FaultException;
                if ( faultEx != null )
                {
                    tw.WriteLine( faultEx.Code.Name + " < Fault Code for " + message );
                }
            }
        }

        /// <summary>
        /// Redirects the first root appender that is a FileAppender named
        /// AssignableRollingFileAppender to path; ActivateOptions makes the new file take effect
        /// and LogPath records its directory. It does nothing off a front-panel device, and errors
        /// are logged rather than thrown.
        /// </summary>
        static void SetFrontPanelLogPath(string path)
        {
            try
            {
                if ( ImageUtilities.IsFrontPanel() )
                {                     
                    AtInfo( "Device is FrontPanel: " + ImageUtilities.IsFrontPanel());
                    AtInfo( "Appenders: " + Environment.NewLine );
                    // Reloading the XML configuration first means the redirect is applied to
                    // freshly configured appenders.
                    XmlConfigurator.Configure();
                    foreach( var appender in ((Hierarchy)LogManager.GetRepository()).Root.Appenders )
                    {
                        AtInfo("Appender: " + appender.Name);
                        var fileAppender = appender as FileAppender;
                        if ( fileAppender != null && appender.Name.Equals("AssignableRollingFileAppender") )
                        {
                            fileAppender.File = path;
                            fileAppender.ActivateOptions();
                            LogPath = Path.GetDirectoryName(path);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AtError(ex.Message);
            }
        }

        /// <summary>
        /// Affects later calls only; a batch already being collected is left as it is.
        /// </summary>
        public static void SetAt(LogAt level)
        {
            tolerance = level;
        }

        /// <summary>
        /// Caller file, member and line are filled in at each call site by the caller-info
        /// attributes and end up in the formatted message.
        /// </summary>
        public static void AtDebug(string message,
                                   string identifier = "",
                                   Exception ex = null,
                                   [CallerFilePath] string file = "",
                                   [CallerMemberName] string member = "",
                                   [CallerLineNumber] int line = 0)
        {
            Write(LogAt.Debug, message, identifier, file, member, line);
        }

        public static void AtInfo(string message,
                                  string identifier = "",
                                  [CallerFilePath] string file = "",
                                  [CallerMemberName] string member = "",
                                  [CallerLineNumber] int line = 0)
        {
            Write(LogAt.Info, message, identifier, file, member, line);
        }

        public static void AtWarning(string message,
                                     string identifier = "",
                                     [CallerFilePath] string file = "",
                                     [CallerMemberName] string member = "",
                                     [CallerLineNumber] int line = 0)
        {
            Write(LogAt.Warning, message, identifier, file, member, line);
        }

        /// <summary>
        /// A non-empty stackTrace is appended after a Trace: header; an empty one leaves the
        /// message unchanged.
        /// </summary>
        public static void AtError(string message,
                                   string stackTrace = "",
                                   string identifier = "",
                                   [CallerFilePath] string file = "",
                                   [CallerMemberName] string member = "",
                                   [CallerLineNumber] int line = 0)
        {
            var mesg = message;
            if ( !string.IsNullOrEmpty( stackTrace ) )
            {
                mesg = mesg + " \nTrace: \n " + stackTrace;
            }

            Write( LogAt.Error, mesg, identifier, file, member, line );
        }

        /// <summary>
        /// Maps each timing key to the Watch reading in milliseconds at its last Start or Lap; it
        /// is concurrent so keys can be timed from several threads.
        /// </summary>
        static readonly ConcurrentDictionary<string, long> LappedMilliseconds =
                new ConcurrentDictionary<string, long>();

        public static void Start(string key)
        {
            LappedMilliseconds[ key ] = Watch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Returns the milliseconds since the key's last Start or Lap and moves the key to now; an
        /// unknown key is started and 0 is returned. For example, Start at 1000 ms and Lap at 1400
        /// ms returns 400. With logIt set and specifiedTimeDurationMs at 0 or below 400, the lap is
        /// logged, and LogTimedMessage's tiers make it an info entry.
        /// </summary>
        public static double Lap(string key, string message, bool logIt = true, int specifiedTimeDurationMs = 0 )
        {
            if (! LappedMilliseconds.TryGetValue(key, out long time))
            {
                Start( key );
                return 0;
            }
            var lap = Watch.ElapsedMilliseconds;
            var spanMs = TimeSpan.FromMilliseconds(lap - time);
            LappedMilliseconds[ key ] = lap;

            // A duration of 0 means every lap is logged; otherwise only laps longer than it are
            // logged.
            var timeRangeIsRequested = (specifiedTimeDurationMs == 0 || spanMs.TotalMilliseconds > specifiedTimeDurationMs);
            if ( logIt && timeRangeIsRequested)
            {
                LogTimedMessage( LogAt.Error,  message, spanMs );
            }

            return spanMs.TotalMilliseconds;
        }

        /// <summary>
        /// Takes the message as a delegate so that formatting runs only after the level passes the
        /// tolerance check; a level other than Debug, Info and Warning goes to AtError. The At*
        /// calls fill their caller-info parameters here, so these records name this method.
        /// </summary>
        static void It(LogAt level, Func<string> formattedMessage)
        {
            if (level < tolerance)
                return;

            switch (level)
            {
                case LogAt.Debug:
                    AtDebug( formattedMessage() );
                    break;
                case LogAt.Info:
                    AtInfo( formattedMessage() );
                    break;
                case LogAt.Warning:
                    AtWarning( formattedMessage() );
                    break;
                default:
                    AtError( formattedMessage() );
                    break;
            }
        }

        /// <summary>
        /// Checks the level before building the closure, so string.Format never runs for filtered
        /// messages; message follows string.Format rules, so literal braces in it must be doubled.
        /// </summary>
        public static void It(LogAt level, string message, params object[] args)
        {
            if (tolerance <= level)
                It(level, () => { return string.Format(message, args); });
        }

        /// <summary>
        /// Times action at Debug level. The named threshold argument is needed because the target
        /// overload lists caller-info parameters before threshold; those parameters are filled at
        /// this call, so the record names this method rather than the original caller.
        /// </summary>
        [DebuggerStepThrough]
        public static TimeSpan It(string message,
                                  Action action,
                                  int threshold = 0)
        {
            return It( LogAt.Debug,
                       message,
                       action,
                       threshold: threshold );
        }

        /// <summary>
        /// Times func at Debug level and passes the caller's file, member and line through.
        /// </summary>
        [DebuggerStepThrough]
        public static T It<T>(string message,
                              Func<T> func,
                              int threshold = 0,
                              [CallerFilePath] string file = "",
                              [CallerMemberName] string member = "",
                              [CallerLineNumber] int line = 0)
        {
            return It<T>( LogAt.Debug,
                          message,
                          func,
                          threshold,
                          file,
                          member,
                          line );
        }

        /// <summary>
        /// Runs func and logs its duration in finally, so a throwing func is still timed and its
        /// exception still reaches the caller. A run lasting no more than threshold milliseconds is
        /// never logged.
        /// </summary>
        [DebuggerStepThrough]
        public static T It<T>(LogAt level,
                              string message,
                              Func<T> func,
                              int threshold = 0,
                              [CallerFilePath] string file = "",
                              [CallerMemberName] string member = "",
                              [CallerLineNumber] int line = 0)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                return func();
            }
            finally
            {
                LogTimedMessage( level, message, watch.Elapsed, file, member, line, threshold );
            }
        }

        /// <summary>
        /// Does the same for an Action and also returns the elapsed time; on an exception the time
        /// is logged, the exception propagates and nothing is returned.
        /// </summary>
        [DebuggerStepThrough]
        public static TimeSpan It(LogAt level,
                                  string message,
                                  Action action,
                                  [CallerFilePath] string file = "",
                                  [CallerMemberName] string member = "",
                                  [CallerLineNumber] int line = 0,
                                  int threshold = 0)
        {
            var watch = Stopwatch.StartNew();
            TimeSpan result;
            try
            {
                action();
            }
            finally
            {
                result = watch.Elapsed;
                LogTimedMessage( level, message, result, file, member, line, threshold );
            }
            return result;
        }

        /// <summary>
        /// Logs only spans longer than threshold, then picks the level from the span. With
        /// threshold 0, a 2500 ms span becomes a warning whatever level was asked for, 100 ms uses
        /// the requested level and 40 ms is dropped, so the requested level matters only above 50
        /// ms and up to 150 ms.
        /// </summary>
        static void LogTimedMessage( LogAt level, string message, TimeSpan span, string file = "", string member = "", int line = 0, int threshold = 0 )
        {
            if ( span.TotalMilliseconds > threshold )
            {
                if ( span.TotalMilliseconds > Log.ErrorThresholdMilliSeconds )
                {
                    Log.AtError( $"[{span.ToString()}] " + message, string.Empty, "", file, member, line);
                }
                else if ( span.TotalMilliseconds > Log.WarningThresholdMilliSeconds )
                {
                    Log.AtWarning( $"[{span.ToString()}] " + message, "", file, member, line );
                }
                else if ( span.TotalMilliseconds > Log.InfoThresholdMilliSeconds )
                {
                    Log.AtInfo( $"[{span.ToString()}] " + message, "", file, member, line );
                }
                else if ( span.TotalMilliseconds > Log.MinimumThresholdMilliSeconds )
                {
                    // Passing the text as a format argument keeps any braces in message from being
                    // read as placeholders.
                    Log.It( level, "{0}", $"[{span.ToString()}] " + message );
                }
            }
        }

        /// <summary>
        /// Returns " [id]" when AppId is set, for example " [Pump]" for Pump, and an empty string
        /// otherwise.
        /// </summary>
        static string GetAppId()
        {
            return !AppId.IsNotNullOrEmpty() ? string.Empty : " [" + AppId + "]";
        }

        /// <summary>
        /// Builds one batch line from a millisecond timestamp, the app id, the managed thread id
        /// and the upper-case level, followed by the &gt;&gt; marker; isFirst suppresses the
        /// leading newline so a batch does not begin with a blank line.
        /// </summary>
        static string Log4NetFormat(string formatted, LogAt level, bool isFirst )
        {
            return (isFirst ? "" : Environment.NewLine) +
                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") +
                   GetAppId() + " [" + Thread.CurrentThread.ManagedThreadId + "] " + level.ToString().ToUpper() + "  >>  " + formatted;
        }

        /// <summary>
        /// Shared batching state, changed only under collectionLock: the pending text, its message
        /// count, the level it holds and the time since the last flush.
        /// </summary>
        static string          messageCollection;
        static int             messageVolume = 0;
        static LogAt           previousLevel;
        static Stopwatch       logCollectionStopwatch = new Stopwatch();
        /// <summary>
        /// A batch older than this is flushed on the next Write even if it is not full.
        /// </summary>
        static int             maxCollectionTimeIntervalMilliseconds = 25 * 1000; // 25 seconds
        static readonly object collectionLock = new object();

        /// <summary>
        /// Sends the pending text at previousLevel, the level it was collected at, then starts a
        /// new batch for level: a header line when IsDebug is set and null otherwise, with the
        /// count and timer reset.
        /// </summary>
        static void SendMessageCollection(string message, LogAt level)
        {
            var carry = message;
            messageCollection = IsDebug ? Log4NetFormat(level.ToString().ToUpper() + " Collection:", level, true) : null;
            messageVolume = 0;
            logCollectionStopwatch.Restart();
            if ( carry.IsNotNullOrEmpty() )
            {
                Log4Net(previousLevel, carry);
            }
            previousLevel = level;
        }

        /// <summary>
        /// Records level as the batch level and sets its size limit; a level outside the four cases
        /// keeps the previous limit.
        /// </summary>
        static void adjustLogCollectionSeverity(LogAt level)
        {
            previousLevel = level;
            switch (level)
            {
                case LogAt.Debug:
                    maxCollectionVolume = maxDebugCollectionVolume;
                    break;
                case LogAt.Info:
                    maxCollectionVolume = maxInfoCollectionVolume;
                    break;
                case LogAt.Warning:
                    maxCollectionVolume = maxWarningCollectionVolume;
                    break;
                case LogAt.Error:
                    maxCollectionVolume = maxErrorCollectionVolume;
                    break;
            }
        }

        /// <summary>
        /// Drops messages below tolerance, prefixes a non-empty identifier as identifier::message
        /// and adds the formatted text to the batch under collectionLock. For example, after a
        /// change to Info with limit 25, the first 25 Info calls only buffer; the 26th flushes
        /// those 25 and starts a new batch, and a following Warning flushes the pending Info text
        /// before collecting. Each message also goes straight to Trace, and exceptions inside the
        /// lock are swallowed.
        /// </summary>
        static void Write(LogAt level, string message,
                string identifier = "",
                string file = "",
                string member = "",
                int line = 0)
        {
            if (level < tolerance)
                return;

            var threadMessage = message;
            if (!string.IsNullOrEmpty(identifier))
            {
                threadMessage = identifier + "::" + threadMessage;
            }

            lock ( collectionLock )
            try
            {
                // Start does nothing on a running stopwatch, so it matters only on the first call;
                // SendMessageCollection restarts the stopwatch after that.
                logCollectionStopwatch.Start();
                var elapsedMilliseconds = logCollectionStopwatch.ElapsedMilliseconds;
                var formatted = FormatMessage(threadMessage, file, member, line);

                if ( level == previousLevel)
                {
                    if ( messageVolume >= maxCollectionVolume || elapsedMilliseconds > maxCollectionTimeIntervalMilliseconds ) // Time since last collection
                    {
                        SendMessageCollection( messageCollection, level );
                    }

                    messageCollection += Log4NetFormat( formatted, level, messageCollection.IsNullOrEmpty() );
                    messageVolume++;
                } else
                {
                    SendMessageCollection( messageCollection, level );
                    adjustLogCollectionSeverity( level );

                    messageCollection += Log4NetFormat( formatted, level, messageCollection.IsNullOrEmpty() );
                    messageVolume++;
                }

                Trace.WriteLine( formatted );
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Static field initializers run before the static constructor body, so the logger exists
        /// before ConfigureLog and the first AtInfo run.
        /// </summary>
        static readonly ILog logger = LogManager.GetLogger( typeof( Log ) );

        /// <summary>
        /// Starts the shared Watch and configures log4net before any member is used; the banner
        /// goes through Write like any other message, so it is batched and reaches log4net on a
        /// later flush.
        /// </summary>
        static Log()
        {
            Watch.Start();
            ConfigureLog();

            AtInfo(Environment.NewLine + Environment.NewLine + "---------------------- Beginning logging service ----------------------" + Environment.NewLine + Environment.NewLine);
        }

        /// <summary>
        /// Chooses between the XML configuration and an appender built in code, according to
        /// IsNamedLog. The command line is split on backslashes and its last piece on spaces, and
        /// more than one space-separated piece names the log UI_Log instead of Log. For example,
        /// C:\app\x.exe -ui leaves x.exe -ui, which is two pieces, so the name is UI_Log.
        /// </summary>
        static void ConfigureLog()
        {
            var commandArgs = Environment.CommandLine.Split( '\\' ).IsEmpty() ? Array.Empty<string>() : Environment.CommandLine.Split( '\\' )[Environment.CommandLine.Split( '\\' ).Length - 1].Split( ' ' );
            if ( IsNamedLog )
            {
                // These global properties are set before Configure so the configuration can refer
                // to them; RemovableDeviceInserted also reads LogName later.
                GlobalContext.Properties["APP_DATA"] = Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData );
                GlobalContext.Properties["LogName"] = commandArgs.Length > 1 ? "UI_Log" : "Log";
                XmlConfigurator.Configure();
            }
            else
            {
                // Plugin mode writes UTC timestamps to a new file under c:\logs, named with a
                // fresh GUID each time it is configured; the layout and the appender are activated
                // before BasicConfigurator attaches the appender.
                var patternLayout = new PatternLayout("%utcdate{dd MMM yyyy HH:mm:ss,fff} %-5level - %message%newline");
                var appender = new RollingFileAppender
                {
                    File = $@"c:\logs\plugin{Guid.NewGuid().ToString()}.log",
                    AppendToFile = true,
                    Layout = patternLayout
                };
                patternLayout.ActivateOptions();
                appender.ActivateOptions();
                BasicConfigurator.Configure(appender);
            }
        }

        /// <summary>
        /// Maps a level to the matching logger call; any level other than Debug, Info and Warning
        /// is logged as an error.
        /// </summary>
        static void Log4Net( LogAt level, string message )
        {
            switch (level)
            {
                case LogAt.Debug:
                    logger.Debug( message );
                    break;
                case LogAt.Info:
                    logger.Info( message );
                    break;
                case LogAt.Warning:
                    logger.Warn( message );
                    break;
                default:
                    logger.Error( message );
                    break;
            }
        }

        /// <summary>
        /// Joins the message and caller details with Deliminator: x, C:\a.cs, M and 5 give x|
        /// C:\a.cs| M| 5. With IsTimeOffset set, the shifted local time formatted by DateFormat, a
        /// space and another separator go in front.
        /// </summary>
        static string FormatMessage(string message,
                                    string file = "",
                                    string member = "",
                                    int line = 0)
        {
            var result = message + Deliminator + file + Deliminator + member + Deliminator + line;

            if (IsTimeOffset)
            {
                var date = DateTime.Now.Add(TimeOffset);
                result = date.ToString( DateFormat + " " ) + Deliminator + result;
            }
            return result;
        }
    }
}
