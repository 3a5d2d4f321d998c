/*
 * Stand-in for GTFO-API's utilities: LiveEdit, a listener over a folder built on
 * FileSystemWatcher, whose events arrive on a worker thread (a handler that throws is printed, not
 * rethrown); and CoroutineDispatcher, whose level coroutines stop at level cleanup.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace GTFO.API.Utilities
{
    public class LiveEditEventArgs
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
    }

    public static class CoroutineDispatcher
    {
        public static void StartInLevelCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(routine, true);
    }

    public static class LiveEdit
    {
        public static LiveEditListener CreateListener(string path, string filter, bool includeSubDir) =>
            new LiveEditListener(path, filter, includeSubDir);
    }

    public class LiveEditListener
    {
        private readonly FileSystemWatcher m_watcher;

        internal LiveEditListener(string path, string filter, bool includeSubDir)
        {
            m_watcher = new FileSystemWatcher(path, filter) { IncludeSubdirectories = includeSubDir };
            m_watcher.Changed += (_, e) => Raise(FileChanged, e);
            m_watcher.Created += (_, e) => Raise(FileCreated, e);
            m_watcher.Deleted += (_, e) => Raise(FileDeleted, e);
            m_watcher.Renamed += (_, e) => Raise(FileRenamed, e);
            m_watcher.EnableRaisingEvents = true;
        }

        public event Action<LiveEditEventArgs> FileChanged;
        public event Action<LiveEditEventArgs> FileCreated;
        public event Action<LiveEditEventArgs> FileDeleted;
        public event Action<LiveEditEventArgs> FileRenamed;

        private static void Raise(Action<LiveEditEventArgs> handlers, FileSystemEventArgs e)
        {
            try { handlers?.Invoke(new LiveEditEventArgs { FileName = e.Name, FullPath = e.FullPath }); }
            catch (Exception ex) { Console.WriteLine($"[Game] LiveEdit handler threw: {ex}"); }
        }
    }
}
