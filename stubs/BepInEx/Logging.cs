// Stand-in for BepInEx 5 logging: LogLevel, log sources, listeners, the console and LogOutput.log writers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>BepInEx's console form: <c>[Info   :   R.O.P.E] text</c>.</summary>
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";

        public string ToStringLine() => ToString() + Environment.NewLine;
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>A log source that plug-in code writes to directly.</summary>
    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose() => LogEvent = null;
    }

    /// <summary>The sources whose events reach <see cref="Logger.Listeners"/>.</summary>
    public class LogSourceCollection : ICollection<ILogSource>
    {
        readonly List<ILogSource> sources = new List<ILogSource>();

        public int Count => sources.Count;
        public bool IsReadOnly => false;

        public void Add(ILogSource item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (sources.Contains(item)) return;
            sources.Add(item);
            item.LogEvent += Logger.InternalLogEvent;
        }

        public bool Remove(ILogSource item)
        {
            if (item == null || !sources.Remove(item)) return false;
            item.LogEvent -= Logger.InternalLogEvent;
            return true;
        }

        public void Clear()
        {
            foreach (var source in sources.ToArray()) Remove(source);
        }

        public bool Contains(ILogSource item) => sources.Contains(item);
        public void CopyTo(ILogSource[] array, int arrayIndex) => sources.CopyTo(array, arrayIndex);
        public IEnumerator<ILogSource> GetEnumerator() => sources.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The log hub: sources feed every listener. Starts with a console and a disk listener.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new LogSourceCollection();

        static ManualLogSource internalSource;
        internal static ManualLogSource InternalLogSource => internalSource ??= CreateLogSource("BepInEx");

        /// <summary>
        /// Logger fills Listeners with a console and a disk listener the first time it is used in
        /// this stub; in BepInEx the chainloader adds those two listeners during startup, and only
        /// when its config enables each of them.
        /// </summary>
        static Logger()
        {
            Listeners.Add(new ConsoleLogListener());
            Listeners.Add(new DiskLogListener());
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Log(LogLevel level, object data) => InternalLogSource.Log(level, data);

        internal static void InternalLogEvent(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] listeners;
            lock (Listeners)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (var listener in listeners)
                listener?.LogEvent(sender, eventArgs);
        }
    }

    /// <summary>Writes each log line to Console.Out.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All;

        /// <summary>
        /// This stub writes the bare line to Console.Out; BepInEx's console listener sets the
        /// console colour by log level and writes to its own console stream.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            Console.Out.Write(eventArgs.ToStringLine());
        }

        public void Dispose() { }
    }

    /// <summary>Appends each log line to <c>LogOutput.log</c> under <see cref="Paths.BepInExRootPath"/>.</summary>
    public class DiskLogListener : ILogListener
    {
        readonly object gate = new object();
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All;
        public string FileName { get; }
        /// <summary>The file written last (follows Paths.SetRoot).</summary>
        public string FilePath => Path.Combine(Paths.BepInExRootPath, FileName);

        public DiskLogListener(string localPath = "LogOutput.log") { FileName = localPath; }

        /// <summary>
        /// This stub reopens LogOutput.log for every line and appends to it, so lines from earlier
        /// runs remain; BepInEx opens the file once at startup and replaces its contents unless
        /// appending is configured.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(FilePath, eventArgs.ToStringLine());
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        public void Dispose() { }
    }
}
