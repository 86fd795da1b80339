/*
 * Keeps a lock-guarded list of disposables, adding each one only once, and disposes all of them in
 * a single call.
 */
using System;
using System.Collections.Generic;

namespace EplotPlugin_Cad_ViewPlus.Common
{
    /// <summary>
    /// 插件卸载时统一释放的视图
    /// </summary>
    public class TerminateExitWindowManager
    {
        private readonly List<IDisposable> items = new List<IDisposable>();

        public void Register(IDisposable item)
        {
            lock (items)
            {
                if (item != null && !items.Contains(item)) items.Add(item);
            }
        }

        public void DissposeAll()
        {
            IDisposable[] all;
            lock (items)
            {
                // Snapshots and clears the list under the lock, then disposes outside it. An
                // exception from one item is swallowed, so later items are still disposed.
                all = items.ToArray();
                items.Clear();
            }
            foreach (var item in all)
            {
                try { item.Dispose(); }
                catch (Exception) { }
            }
        }
    }
}
