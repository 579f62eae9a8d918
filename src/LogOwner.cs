using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Runtime.Versioning;

namespace Logging
{
    /// <summary>
    /// Owns up to four rotating files named {logName}.0.log to {logName}.3.log in one folder. It
    /// hands out Loggers that all append to the current file and moves them all to the next file
    /// when any of them reports it too big.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class LogOwner
    {
        private string _fullLogPath;
        private List<ILogger> _loggers;
        private const int MaxNumberOfLogs = 4;
        private const string HeaderSep = "------------";
        /// <summary>
        /// 4,000,000 bytes, not 4 MiB (4,194,304). Logger's size check uses it too.
        /// </summary>
        private const int MaxLogSize = 1000 * 1000 * 4;
        private string _logDir;
        private string _logName;
        private PathHelper _pathHelper;
        
        public string LogDir => _logDir;

        private void ConstructorHelper(string subDirName, string logName)
        {
            _pathHelper = new PathHelper();
            string dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", subDirName);
            // Appending a separator and then taking the directory name yields dirPath with no
            // trailing separator. For example, "...\Sub\" becomes "...\Sub", so the info object
            // names the folder itself.
            var dirInfo = new DirectoryInfo(Path.GetDirectoryName(dirPath + '\\'));
            try
            {
                // A link at the folder path is deleted before the folder is checked or created, so
                // the logs cannot be redirected elsewhere.
                if (_pathHelper.IsSymbolicLink(dirInfo))
                {
                    dirInfo.Delete();
                }
            } catch (Exception e)
            {   
                Console.WriteLine("SymbolicLink exception encountered: " + e.Message);
                throw;
            }
            // A plain file sitting at the folder path is removed so the directory can be created
            // there.
            var filePathInfo = new FileInfo(Path.GetDirectoryName(dirPath + '\\'));
            if (filePathInfo.Exists)
            {
                filePathInfo.Delete();
            }
            if (!Directory.Exists(dirPath))
            {
                SecurityIdentifier adminSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier userSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var dirSecurity = new DirectorySecurity();
                // Inheritance from the parent is cut and inherited rules are dropped. Only the two
                // rules below apply: Administrators get full control and Users get read and
                // execute, both passed on to subfolders and files.
                dirSecurity.SetAccessRuleProtection(true, false);
                dirSecurity.AddAccessRule(new FileSystemAccessRule(adminSID,
                                                                   FileSystemRights.FullControl,
                                                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                   PropagationFlags.None,
                                                                   AccessControlType.Allow));
                dirSecurity.AddAccessRule(new FileSystemAccessRule(userSID,
                                                                   FileSystemRights.ReadAndExecute,
                                                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                   PropagationFlags.None,
                                                                   AccessControlType.Allow));
                try
                {
                    // A creation failure is only reported on the console; later file steps then
                    // fail on their own.
                    dirSecurity.CreateDirectory(dirPath);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Create directory exception encountered: " + e.Message);
                }
            }
            // Both fields must be set before GetLogFileName, which reads them.
            _logDir = dirPath;
            _logName = logName;
            var newFilePath = GetLogFileName();
            var fileInfo = new FileInfo(newFilePath);
            try
            {
                // The chosen log file gets the same link check as the folder before anything is
                // written to it.
                if (_pathHelper.IsSymbolicLink(fileInfo))
                {
                    fileInfo.Delete();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SymbolicLink exception encountered: " + e.Message);
                throw;
            }
            // An existing file is kept and appended to; only a missing one is created with the
            // restricted ACL.
            if (!File.Exists(newFilePath))
            {
                try
                {
                    CreateLogFile(newFilePath).Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine("File create exception encountered: " + e.Message);
                }
            }

            _loggers = new List<ILogger>();
            _fullLogPath = newFilePath;
            try
            {
                // A separator line with the start time marks where each owner's entries begin in a
                // shared file.
                File.AppendAllText(_fullLogPath, $"{HeaderSep} {DateTime.Now} {HeaderSep}\n");
            }
            catch (Exception e)
            {
                Console.WriteLine("Append file exception encountered: " + e.Message);
            }
        }

        public LogOwner(string logName)
        {
            // by default sub directory dir name is same as logName
            ConstructorHelper(logName, logName);
        }

        public LogOwner(string subDirName, string logName)
        {
            ConstructorHelper(subDirName, logName);
        }

        /// <summary>
        /// Guards _loggers and _fullLogPath between CreateLog and rotation. A Mutex is
        /// thread-affine, so each acquire must be released on the same thread.
        /// </summary>
        private Mutex _sync = new Mutex();
        private int _currentLogIndex = -1;
        
        private FileSecurity GetFileSecurity()
        {
            SecurityIdentifier adminSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SecurityIdentifier userSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var fileSecurity = new FileSecurity();
            fileSecurity.SetOwner(adminSID);
            fileSecurity.AddAccessRule(new FileSystemAccessRule(adminSID,
                                                                FileSystemRights.FullControl,
                                                                AccessControlType.Allow));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(userSID, FileSystemRights.Read, AccessControlType.Allow));
            return fileSecurity;
        }

        private FileStream CreateLogFile(string path)
        {
            // FileMode.Create truncates an existing file, so rotating onto an older index empties
            // it. FileShare.None lasts only until the caller closes the stream; Loggers reopen the
            // file with ReadWrite sharing.
            return new FileInfo(path).Create(FileMode.Create,
                                             FileSystemRights.Read | FileSystemRights.Write,
                                             FileShare.None,
                                             40000,
                                             FileOptions.Asynchronous,
                                             GetFileSecurity());
        }

        /// <summary>
        /// Picks the file by newest LastWriteTime among indices 0-3 and sets _currentLogIndex,
        /// which rotation continues from. If none exist, index 0 is used. If all four exist at or
        /// above the limit, .0 is deleted and reused. If the newest file is under the limit it is
        /// reused; otherwise the next index wraps, so a full .3 leads to (3+1)%4 = 0.
        /// </summary>
        private string GetLogFileName()
        {
            int latestFile = -1;
            DateTime previousLastWriteTime = DateTime.MinValue;
            long lastFileSize = 0;
            List<long> sizes = new List<long>();

            for (int i = 0; i < MaxNumberOfLogs; i++)
            {
                FileInfo fileInfo = new FileInfo(Path.Combine(_logDir, $"{_logName}.{i}.log"));
                // The strict comparison means that on equal timestamps the lower index wins.
                if (fileInfo.Exists && fileInfo.LastWriteTime > previousLastWriteTime)
                {
                    // use latest last write time to determine file
                    latestFile = i;
                    previousLastWriteTime = fileInfo.LastWriteTime;
                    lastFileSize = fileInfo.Length;
                }

                if (fileInfo.Exists)
                {
                    sizes.Add(fileInfo.Length);
                }
            }

            if (latestFile < 0)
            {
                // Could not find latest log file, so we'll start with .0
                _currentLogIndex = 0;
                return Path.Combine(_logDir, _logName + ".0.log");
            }

            // This reset applies only when all four files exist; with one missing, the wrap below
            // is used instead.
            if (sizes.Count == MaxNumberOfLogs && sizes.All(s => s >= MaxLogSize))
            {
                // All of the 4 logs were above max size, so delete the 0th log and start over with it.
                File.Delete(Path.Combine(_logDir, _logName + ".0.log"));
                _currentLogIndex = 0;
            }
            else
            {
                if (lastFileSize < MaxLogSize)
                {
                    // Latest file is not full
                    _currentLogIndex = latestFile;
                }
                else
                {
                    // Latest file is full, so we need to create a new log
                    _currentLogIndex = (latestFile + 1) % MaxNumberOfLogs;
                }
            }

            return Path.Combine(_logDir, $"{_logName}.{_currentLogIndex}.log");
        }

        public ILogger CreateLog(string logId)
        {
            _sync.WaitOne();
            // The mutex is released however the body ends, so a rejected logId or a failed link
            // check does not keep rotation out for good.
            try
            {
                var fileInfo = new FileInfo(_fullLogPath);
                try
                {
                    // The current path is checked again, since the file may have been replaced by a
                    // link after the owner was built.
                    if (_pathHelper.IsSymbolicLink(fileInfo))
                    {
                        fileInfo.Delete();
                    }
                }
                catch(Exception e)
                {
                    Console.WriteLine("SymbolicLink exception encountered: " + e.Message);
                    throw;
                }
                // Each logger opens its own append stream on the shared file; ReadWrite sharing lets
                // these handles coexist.
                var logger = new Logger(logId, _fullLogPath);
                logger.LogTooBig += OnLogTooBig;
                _loggers.Add(logger);

                return logger;
            }
            finally
            {
                _sync.ReleaseMutex();
            }
        }

        private void OnLogTooBig(object sender, EventArgs e)
        {
            // The zero-timeout try-acquire lets only one concurrent LogTooBig rotate; the others
            // return at once. A skipped rotation is retried, because every later write past the
            // limit raises the event again.
            if (!_sync.WaitOne(TimeSpan.Zero))
            {
                // uber lock is already in progress, so we are done here
                return;
            }

            // A LogTooBig queued before an earlier rotation moved the loggers finds the current
            // file under the limit and stops here, so no file is skipped.
            var currentLogInfo = new FileInfo(_fullLogPath);
            if (currentLogInfo.Exists && currentLogInfo.Length <= MaxLogSize)
            {
                _sync.ReleaseMutex();
                return;
            }

            try
            {
                foreach (Logger logger in _loggers)
                {
                    // Each logger's semaphore is taken before its stream closes, so no Write is
                    // mid-flight, and it is held until finally, so writes wait out the switch.
                    logger.Wait();
                    logger.CloseStream();
                }

                // The index advances by one and wraps, for example 3 to 0; CreateLogFile then
                // truncates that file.
                _currentLogIndex = (_currentLogIndex + 1) % MaxNumberOfLogs;
                _fullLogPath = Path.Combine(_logDir, $"{_logName}.{_currentLogIndex}.log");
                var newLogInfo = new FileInfo(_fullLogPath);
                if (_pathHelper.IsSymbolicLink(newLogInfo))
                {
                    newLogInfo.Delete();
                }
                CreateLogFile(_fullLogPath).Close();

                foreach (Logger logger in _loggers)
                {
                    logger.SetNewListener(_fullLogPath);
                }
            }
            finally
            {
                // Releasing in finally lets writers resume even when creating the new file throws.
                foreach (Logger logger in _loggers)
                {
                    logger.Release();
                }

                _sync.ReleaseMutex();
            }
        }

        /// <summary>
        /// One TraceSource per logId with one TextWriterTraceListener over a FileStream on the
        /// current file. _logSync (count 1) serialises writes against rotation.
        /// </summary>
        private class Logger : ILogger
        {
            private TraceSource _traceSource;
            private TraceListener _listener;
            private FileStream _logFileStream;

            public SemaphoreSlim _logSync = new SemaphoreSlim(1, 1);
            public event EventHandler LogTooBig;

            public void Wait()
            {
                _logSync.Wait();
            }

            public void Release()
            {
                _logSync.Release();
            }

            /// <summary>
            /// Close log stream so that the owner of the log has no active listeners for log file
            /// Logging of this logger will not be possible. Needs to be called between Wait/Release calls
            /// </summary>
            public void CloseStream()
            {
                // A count of zero only shows the semaphore is held by someone, not necessarily by
                // the caller.
                if (_logSync.CurrentCount != 0)
                {
                    throw new InvalidOperationException("Cannot close the stream without first locking the log");
                }

                _logFileStream.Close();
                _logFileStream = null;
            }

            /// <summary>
            /// Set new log stream listener, pointing at new log file. Needs to be called between Wait/Release calls
            /// </summary>
            /// <param name="logFilePath">Full path for new log file</param>
            public void SetNewListener(string logFilePath)
            {
                if (_logSync.CurrentCount != 0)
                {
                    throw new InvalidOperationException("Cannot set a new listener without first locking the log");
                }

                // A disposed logger stays in the owner's list but has no TraceSource left, so it
                // gets no new stream and the loggers after it still move to the new file.
                if (disposedValue)
                {
                    return;
                }

                // The null check is needed because CloseStream nulls the stream during rotation
                // before this is called.
                _logFileStream?.Close();

                _logFileStream = File.Open(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // The old listener is removed before the new one is added so each event is written
                // to only one file.
                _traceSource.Listeners.Remove(_listener);
                _listener = new TextWriterTraceListener(_logFileStream);
                _listener.Filter = new EventTypeFilter(SourceLevels.All);
                _traceSource.Listeners.Add(_listener);
            }

            /// <summary>
            /// Constructs a new instance of the <see cref="Logger"/> class.
            /// </summary>
            /// <param name="logId">
            /// The log id name.
            /// </param>
            public Logger(string logId, string logFilePath)
            {
                // A blank logId is rejected before any file is opened.
                if (string.IsNullOrWhiteSpace(logId))
                {
                    throw new ArgumentException("Provide a log ID name");
                }

                try
                {
                    _logFileStream = File.Open(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _traceSource = new TraceSource(logId);
                    _traceSource.Switch.Level = SourceLevels.All;
                    _listener = new TextWriterTraceListener(_logFileStream);
                    _listener.Filter = new EventTypeFilter(SourceLevels.All);
                    _traceSource.Listeners.Add(_listener);
                    // This switches AutoFlush for the global Trace class, not this TraceSource;
                    // Write flushes explicitly.
                    Trace.AutoFlush = true;
                }
                catch (Exception e)
                {
                    // A failure is reported and passed on, so CreateLog hands out no logger that
                    // drops every entry.
                    Console.WriteLine("File open exception encountered: " + e.Message);
                    throw;
                }
            }

            /// <inheritdoc/>
            public void Warning(string msg)
            {
                Write(msg, TraceEventType.Warning);
            }

            /// <inheritdoc/>
            public void Error(string msg)
            {
                Write(msg, TraceEventType.Error);
            }

            /// <inheritdoc/>
            public void Error(Exception ex)
            {
                Write($"An exception occurred: {ex}", TraceEventType.Error);
            }

            /// <inheritdoc/>
            public void Debug(string msg)
            {
                // Debug messages are written at Information level.
                Write(msg, TraceEventType.Information);
            }

            /// <inheritdoc/>
            public void Verbose(string msg)
            {
                Write(msg, TraceEventType.Verbose);
            }

            /// <inheritdoc/>
            public IDisposable TraceEntryAndExit([CallerMemberName] string method = null)
            {
                // These entries go through Write, so they wait out a rotation under _logSync.
                Write("Entering " + method, TraceEventType.Information);
                return new Disposable(() => Write("Exiting " + method, TraceEventType.Information));
            }

            /// <summary>
            /// Writes the log to the log file.
            /// </summary>
            /// <param name="msg">
            /// The message to be logged.
            /// </param>
            /// <param name="traceEventType">
            /// The trace event type.
            /// </param>
            private void Write(string msg, TraceEventType traceEventType)
            {
                // The semaphore is held across the trace and flushes so rotation cannot swap the
                // stream mid-entry.
                _logSync.Wait();
                
                try
                {
                    // Every logger of the owner has its own stream on the file, so each entry is
                    // moved to the file's current end rather than this stream's last position.
                    _logFileStream.Seek(0, SeekOrigin.End);
                    string logMessage = FormatMessage(msg);
                    _traceSource.TraceEvent(traceEventType, 0, logMessage);
                    // All three layers are flushed so the Length read below counts this entry's
                    // bytes.
                    _traceSource.Flush();
                    _listener.Flush();
                    _logFileStream.Flush();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Console write exception encountered: " + e.Message);
                }
                finally
                {
                    // The release comes before the size check because rotation waits on this same
                    // semaphore. The event runs on a pool thread so the caller's write returns
                    // without waiting for rotation.
                    _logSync.Release();
                    try
                    {
                        // Strictly greater: 4,000,000 bytes does not trigger, 4,000,001 does.
                        if (_logFileStream.Length > MaxLogSize)
                        {
                            // Current log file is too big, send alert to the logger owner for further action
                            Task.Run(() => LogTooBig.Invoke(this, EventArgs.Empty));
                        }
                    }
                    catch (Exception ex) 
                    {
                        Console.WriteLine("Task LogTooBig exception encountered: " + ex.Message);
                    }
                }
            }

            #region IDisposable Support
            private bool disposedValue = false; // To detect redundant calls

            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // Closing the TraceSource also closes its listeners and their stream.
                        _traceSource.Close();
                        _listener = null;
                        _traceSource = null;
                    }

                    disposedValue = true;
                }
            }

            // This code added to correctly implement the disposable pattern.
            public void Dispose()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion

            private string FormatMessage(string msg)
            {
                // Local time in the current culture's default format.
                return $"[{DateTime.Now}] {msg}";
            }

            /// <summary>
            /// Runs its callback on the first Dispose only; later calls do nothing.
            /// </summary>
            private class Disposable : IDisposable
            {
                #region IDisposable Support

                /// <summary>
                /// Used to detect redundant calls
                /// </summary>
                private bool disposedValue = false;

                /// <summary>
                /// The on disposal callback method delegate.
                /// </summary>
                private Action _onDisposal;

                /// <summary>
                /// Constructs a new instance of the <see cref="Disposable"/> class.
                /// Contains the notify disposal delegate and marks the disposable on instance creation.
                /// Based on the parameters, the disposable delegate is invoked.
                /// </summary>
                /// <param name="onDisposal">
                /// The on disposal.
                /// </param>
                public Disposable(Action onDisposal)
                {
                    if (onDisposal == null)
                    {
                        throw new ArgumentNullException(nameof(onDisposal));
                    }
                    
                    _onDisposal = onDisposal;
                }

                /// <summary>
                /// The dispose.
                /// </summary>
                /// <param name="disposing">
                /// The disposing.
                /// </param>
                protected virtual void Dispose(bool disposing)
                {
                    if (!disposedValue)
                    {
                        if (disposing)
                        {
                            _onDisposal();
                        }

                        disposedValue = true;
                    }
                }

                /// <summary>
                /// Primary implementation of this logger's Dispose method.
                /// </summary>
                public void Dispose()
                {
                    // This code added to correctly implement the disposable pattern.

                    Dispose(true);
                    GC.SuppressFinalize(this);
                }
                #endregion
            }
        }
    }
}
