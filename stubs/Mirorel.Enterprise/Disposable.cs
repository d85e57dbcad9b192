// Stand-in for the maker's helper library (Mirorel.Enterprise): the disposable and open/close
// bases, the text log and the watch points, written from the program's calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Mirorel.Enterprise
{
    public abstract class Disposable : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            DisposeManagedResource();
            DisposeNonManagedResource();
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeManagedResource()
        {
        }

        protected virtual void DisposeNonManagedResource()
        {
        }
    }

    /// <summary>
    /// Open() runs OnOpen() and, when it succeeds, AfterOpened(), with IsOpened already true;
    /// Close() sets IsOpened false and runs OnClose() once.
    /// </summary>
    public abstract class StateObject : Disposable
    {
        private readonly object stateLock = new object();

        public bool IsOpened { get; private set; }

        public bool Open()
        {
            lock (stateLock)
            {
                if (IsOpened)
                {
                    return true;
                }
                IsOpened = OnOpen();
            }
            if (IsOpened)
            {
                AfterOpened();
            }
            return IsOpened;
        }

        public void Close()
        {
            lock (stateLock)
            {
                if (!IsOpened)
                {
                    return;
                }
                IsOpened = false;
            }
            OnClose();
        }

        protected abstract bool OnOpen();

        protected virtual void AfterOpened()
        {
        }

        protected abstract void OnClose();

        protected override void DisposeManagedResource()
        {
            Close();
        }
    }

    public static class TextLogWriter
    {
        private static readonly object fileLock = new object();

        /// <summary>
        /// Appends the line, with its time, to log.txt beside the executable.
        /// </summary>
        public static void WriteLine(string text)
        {
            lock (fileLock)
            {
                System.IO.File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
            }
        }
    }

    public class WatchPoint
    {
        public string Name { get; private set; }
        public object LastCaught { get; private set; }

        public WatchPoint(string name)
        {
            Name = name;
        }

        public void Catch(object value)
        {
            LastCaught = value;
        }
    }

    public class WatchPointManager
    {
        public static readonly WatchPointManager Default = new WatchPointManager();
        private readonly Dictionary<string, WatchPoint> points = new Dictionary<string, WatchPoint>();

        public WatchPoint Get(string name)
        {
            lock (points)
            {
                WatchPoint point;
                if (!points.TryGetValue(name, out point))
                {
                    point = new WatchPoint(name);
                    points.Add(name, point);
                }
                return point;
            }
        }
    }
}
