/*
 * Keeps a navigation stack of BWPrcInfo entries in which the bottom entry is a floor: pop never
 * removes it, and isEmpty reports true while only that one entry remains.
 */
using BWSmartClientCore;
using System;
using System.Collections.Generic;

namespace JalnoVio
{
    public class BWHybridHistory
    {
        private List<BWPrcInfo> historyStack = new List<BWPrcInfo>();
        public BWHybridHistory() { }
        public void push(BWPrcInfo pi)
        {
            historyStack.Add(pi);
        }
        /// <summary>
        /// Discards the top entry and returns the one now on top; with [A, B, C], pop removes C and
        /// returns B, while with one or zero entries nothing changes and null comes back.
        /// </summary>
        public BWPrcInfo pop()
        {
            if (historyStack.Count > 1)
            {
                historyStack.RemoveAt(historyStack.Count - 1);
                return historyStack[historyStack.Count - 1];
            }
            return null;
        }
        public int getSize()
        {
            return historyStack.Count;
        }
        public bool isEmpty()
        {
            return historyStack.Count < 2;
        }
        /// <summary>
        /// Drops entries with the same ProcessHandle, then entries whose MasterHandle is that
        /// handle; only this one level of dependants is removed.
        /// </summary>
        public void remove(BWPrcInfo pi)
        {
            historyStack.RemoveAll(
                    delegate (BWPrcInfo pii) { return pii.ProcessHandle == pi.ProcessHandle; }
                    );
            historyStack.RemoveAll(
                    delegate (BWPrcInfo pii) { return pii.MasterHandle == pi.ProcessHandle; }
                    );
        }
        public void toTop(BWPrcInfo pi)
        {
            remove(pi);
            push(pi);
        }
    }
}
