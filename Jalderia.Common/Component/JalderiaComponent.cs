/*
 * Serves as the base for components obtained through a component manager. It resolves the
 * directory and event logger components from that manager on first use and caches them. It opens a
 * per-component trace file named in the application settings, and it provides a dispose gate. Work
 * is bracketed by EnterDisposeLock and ExitDisposeLock, and IDisposable.Dispose marks the object
 * disposed, waits until every holder has left, then calls the protected Dispose, which closes the
 * trace file. Host calls through IJalderiaComponentControl are forwarded to protected virtual
 * methods that subclasses override.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;


namespace Jalderia.Common
{
	public interface IJalderiaComponentControl
    {
        void Initialize(IDictionary<string, string> properties);
        void OnStart();
        void OnStop();
    }

    public abstract class JalderiaComponent : MarshalByRefObject, IJalderiaComponent, IJalderiaComponentControl, IDisposable
    {
		/// <summary>
		/// Trace file opened with FileMode.Create, so an existing file at the path is truncated.
		/// FileShare.Read lets other readers open it while it is held, and every write is flushed
		/// at once.
		/// </summary>
		private class Log : IDisposable
        {
            private FileStream fs;
            private UTF8Encoding encode;
            private object locker;
            public Log(string path)
            {
				this.locker = new object();
				this.encode = new UTF8Encoding();
                this.fs = File.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            }
            public void Dispose()
            {
                this.fs.Dispose();
            }

            /// <summary>
            /// Takes no lock of its own; it is called only from WriteLine, which holds locker.
            /// </summary>
            public void Write(string msg)
            {
                byte[] ba = this.encode.GetBytes(msg);
                this.fs.Write(ba, 0, ba.Length);
				this.fs.Flush();
            }

            public void WriteLine(string msg)
            {
                lock (this.locker)
                {
                    this.Write(msg);
                    // CR LF line ending written as raw bytes after the UTF-8 message.
                    this.fs.WriteByte(0x0d);
                    this.fs.WriteByte(0x0a);
                    this.fs.Flush();
                }
            }
		}


		/// <summary>
		/// Set lazily by LogFile and stays null when no matching setting exists or opening failed;
		/// Dispose sets it back to null.
		/// </summary>
		private Log logFile;
		/// <summary>
		/// Cached after the first non-null lookup from the component manager, stored as the base
		/// interface and cast on each access.
		/// </summary>
		private IJalderiaComponent eventLogger;
		private IJalderiaComponent directory;
        
		private IJalderiaComponentManager componentManager;

        #region Lifetime and dispose
		public abstract JalderiaComponentFlag ComponentFlag
        {
            get;
        }

        private volatile bool disposed;
        /// <summary>
        /// Number of EnterDisposeLock calls not yet matched by ExitDisposeLock; IDisposable.Dispose
        /// waits for it to reach zero.
        /// </summary>
        private volatile int disposeLockCount;
        private object disposeLock = new object();

        public JalderiaComponent(IJalderiaComponentManager componentManager)
        {
			this.componentManager = componentManager;
        }
        /// <summary>
        /// A null lease means the remoting object does not expire while remote proxies still refer
        /// to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion

        #region Logging, tracing
        /// <summary>
        /// Double-checked creation: the outer test skips locking once the file exists, and the
        /// inner test under lock(this) stops a second open. When no key matches, logFile stays null
        /// and the settings are scanned again on every access.
        /// </summary>
        private Log LogFile
        {
            get
            {
                if (logFile == null)
                {
                    lock (this)
                    {
                        NameValueCollection appSettings = ConfigurationManager.AppSettings;
                        if (appSettings != null && logFile == null)
                        {
                            for (int i = 0; i < appSettings.Count; i++)
                            {
                                string key = appSettings.GetKey(i);
                                string value = null;

                                JalderiaComponentFlag flag;
                                // A key matches when it ends in ".log" and the rest parses,
                                // case-insensitively, to this component's ComponentFlag. For
                                // example, "EventLogger.log" with value "trace_*proc_id*.txt" in
                                // process 1234 opens "trace_1234.txt".
                                if (key.EndsWith(".log"))
                                {
                                    // Drops the four characters of ".log" before parsing.
                                    key = key.Remove(key.Length - 4);

                                    if (Enum.TryParse(key, true, out flag) && flag == ComponentFlag)
                                    {
                                        value = appSettings[i];
                                        value = value.Replace("*proc_id*", Process.GetCurrentProcess().Id.ToString());
                                    }
                                }
                                // Only the first matching key is used; break ends the scan whether
                                // or not the file opened.
                                if (value != null)
                                {
									try
									{
										logFile = new Log(value);
										logFile.WriteLine(JalderiaInfrastructure.FormatMessage(JalderiaEventType.Info, "Component log started"));

										// get module info
										System.Reflection.Assembly asm = GetType().Assembly;
										logFile.WriteLine(JalderiaInfrastructure.FormatMessage(JalderiaEventType.Info, "Component " + GetType().Name));
										System.Reflection.Module[] modules = asm.GetModules();
										foreach (System.Reflection.Module m in modules)
										{
											DateTime lastWriteTime = File.GetLastWriteTime(m.FullyQualifiedName);
											logFile.WriteLine(JalderiaInfrastructure.FormatMessage(JalderiaEventType.Info, m.FullyQualifiedName + ", " + lastWriteTime));
										}
									}
									catch (Exception)
									{
										// Any failure while opening or writing the header leaves
										// logFile null, so tracing is quietly off until a later
										// access retries.
										if (logFile != null)
										{
											try { logFile.Dispose(); } catch (Exception) { }
										}
										logFile = null;
							    	}
									break;
								}
                            }
                        }
                    }
                }
                return logFile;
            }
        }
		#endregion

        #region Directory
        public virtual IJalderiaDirectoryManager DirectoryManager
        {
            get
            {
                // A null result is not cached, so a later access asks the manager again. A
                // component that does not implement IJalderiaDirectoryManager makes the cast throw
                // InvalidCastException.
                if (directory == null)
                {
                    directory = ComponentManager.GetComponent(JalderiaComponentFlag.Directory);
                    if (directory == null)
                    {
                        throw new JalderiaException("cannot get directory component");
                    }
                }
                return (IJalderiaDirectoryManager)directory;
            }
        }
        #endregion

        #region EventLogger
        public virtual IJalderiaEventLogger EventLogger
        {
            get
            {
                if (eventLogger == null)
                {
                    eventLogger = ComponentManager.GetComponent(JalderiaComponentFlag.EventLogger);
                    if (eventLogger == null)
                    {
                        throw new JalderiaException("cannot get event logger");
                    }
                }
                return (IJalderiaEventLogger)eventLogger;
            }
        }
        public virtual void LogEvent(string targetName, string policyName, JalderiaEventSeverity severity, JalderiaEventType type, object dataObject, string[] attachmentFiles, JalderiaEventId eventId, params object[] parameters)
        {
            // A non-null dataObject is stored in a Hashtable keyed by its runtime type name, so a
            // JalderiaEventExceptionInfo lands under "JalderiaEventExceptionInfo". A null
            // dataObject sends null data. Every event is tagged with this component's flag.
            Hashtable data = null;
            if (dataObject != null)
            {
                data = new Hashtable();
                data[dataObject.GetType().Name] = dataObject;
            }
            EventLogger.LogEvent(ComponentFlag, targetName, policyName, severity, type, data, attachmentFiles, eventId, parameters);
        }
        public virtual void LogEvent(Guid targetId, Guid policyId, JalderiaEventSeverity severity, JalderiaEventType type, object dataObject, string[] attachmentFiles, JalderiaEventId eventId, params object[] parameters)
        {
            Hashtable data = null;
            if (dataObject != null)
            {
                data = new Hashtable();
                data[dataObject.GetType().Name] = dataObject;
            }
            EventLogger.LogEvent(ComponentFlag, targetId, policyId, severity, type, data, attachmentFiles, eventId, parameters);
        }
        public virtual void LogEvent(string targetName, string policyName, JalderiaEventSeverity severity, JalderiaEventType type, object dataObject, JalderiaEventId eventId, params object[] parameters)
        {
            // Overloads without attachments pass null for attachmentFiles.
            LogEvent(targetName, policyName, severity, type, dataObject, null, eventId, parameters);
        }
        public virtual void LogEvent(Guid targetId, Guid policyId, JalderiaEventSeverity severity, JalderiaEventType type, object dataObject, JalderiaEventId eventId, params object[] parameters)
        {
            LogEvent(targetId, policyId, severity, type, dataObject, null, eventId, parameters);
        }
        public virtual void LogException(string targetName, string policyName, JalderiaEventSeverity severity, JalderiaEventType type, Exception e, JalderiaEventId eventId, params object[] parameters)
        {
            // The exception is wrapped in JalderiaEventExceptionInfo and travels as the event's
            // data object.
            LogEvent(targetName, policyName, severity, type, new JalderiaEventExceptionInfo(e), eventId, parameters);
        }
        public virtual void LogException(Guid targetId, Guid policyId, JalderiaEventSeverity severity, JalderiaEventType type, Exception e, JalderiaEventId eventId, params object[] parameters)
        {
            LogEvent(targetId, policyId, severity, type, new JalderiaEventExceptionInfo(e), eventId, parameters);
        }

        public virtual void TraceMessage(JalderiaEventType type, string message, params object[] parameters)
        {
            // Does nothing when no trace file is configured; reading LogFile here may trigger the
            // lazy open.
            if (LogFile != null) 
            {
                LogFile.WriteLine(JalderiaInfrastructure.FormatMessage(type, message, parameters));
            }
        }

		public virtual void TraceException(Exception e, string message, params object[] parameters)
		{
			if (LogFile != null)
			{
				LogFile.WriteLine(JalderiaInfrastructure.FormatException(e, message, parameters));
			}
		}
        #endregion

        #region Dispose lock
        protected void EnterDisposeLock()
        {
            // The test is repeated under the monitor because IDisposable.Dispose may set the flag
            // between this check and Monitor.Enter. Each successful call must be matched by one
            // ExitDisposeLock, or disposal waits forever.
            if (Disposed) 
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            Monitor.Enter(disposeLock);
            try 
            { 
				if (Disposed) 
				{ 
					throw new ObjectDisposedException(GetType().Name); 
				}
                // Once disposed is true this point is unreachable, so the count can only fall
                // while Dispose is waiting.
                disposeLockCount += 1;
                Monitor.Pulse(disposeLock);
            } 
			finally 
			{ 
				Monitor.Exit(disposeLock); 
			}
        }

        protected void ExitDisposeLock() 
        {
            Monitor.Enter(disposeLock);
            try 
            {
                disposeLockCount -= 1;
                // The pulse wakes a waiting IDisposable.Dispose, which rechecks the count.
                Monitor.Pulse(disposeLock); // dispose waits for lock count==0
            } 
            finally 
            { 
				Monitor.Exit(disposeLock); 
			}
		}

		public bool Disposed
        {
            get
            {
                return this.disposed;
            }
        }

        /// <summary>
        /// Called under disposeLock after every holder has left. It writes a stop line and closes
        /// the trace file, so overrides should call the base to close it.
        /// </summary>
        protected virtual void Dispose()
        {
            if (logFile != null)
            {
                logFile.WriteLine(JalderiaInfrastructure.FormatMessage(JalderiaEventType.Info, "Component log stopped"));
                logFile.Dispose();
                logFile = null;
            }
        }

        void IDisposable.Dispose()
        {
            if (Disposed) 
            {
                return;
            }
            Monitor.Enter(disposeLock);
            try
            {
                if (Disposed) 
                {
                    return;
                }
                // The flag is set before waiting, so new EnterDisposeLock calls fail while
                // existing holders finish.
                this.disposed = true;
                try
                {
                    while (this.disposeLockCount != 0) // wait for all locks locked before dispose done
                    {
                        // Wait releases disposeLock, letting ExitDisposeLock acquire it to
                        // decrement and pulse.
                        Monitor.Wait(disposeLock);
                    }
                    Dispose();
                }
                catch
                {
                    // A failing protected Dispose clears the flag and rethrows, so disposal can be
                    // tried again. After a successful run, further calls return at once.
                    this.disposed = false;
                    throw;
                }
            } 
            finally 
            { 
                Monitor.Exit(disposeLock); 
            }
        }
        #endregion

        #region Init, Start, Stop

        /// <summary>
        /// Component manager. Cannot be null. It is assumed to be constant.
        /// </summary>
        public IJalderiaComponentManager ComponentManager
        {
            get
            {
                return componentManager;
            }
        }

        protected virtual void Initialize(IDictionary<string, string> properties)
        {
        }

        protected virtual void OnStart()
        {
            // Posting through EventLogger throws JalderiaException when the manager has no event
            // logger component.
            LogEvent(null, null, JalderiaEventSeverity.Info, JalderiaEventType.Info, null, JalderiaEventId.ComponentInitialization);
        }

        protected virtual void OnStop()
        {
            LogEvent(null, null, JalderiaEventSeverity.Info, JalderiaEventType.Info, null, JalderiaEventId.ComponentFinalization);
        }

        void IJalderiaComponentControl.Initialize(IDictionary<string, string> properties)
        {
            // The explicit interface members forward to the protected virtual methods, so host
            // calls reach subclass overrides.
            Initialize(properties);
        }
        void IJalderiaComponentControl.OnStart()
        {
            OnStart();
        }
        void IJalderiaComponentControl.OnStop()
        {
            OnStop();
        }
        #endregion
    }
}
