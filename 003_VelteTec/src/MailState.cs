using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FendetroOffice;

namespace VelteTec
{
    /// <summary>Where an asynchronous evaluation stands.</summary>
    internal enum MailVerdict
    {
        Pending,
        Allowed,
        Blocked,
        HeldTimeout,
    }

    /// <summary>What PrepareScan sets up for one scan.</summary>
    internal sealed class ScanContext
    {
        internal EPDLP_IPC Ipc;
        internal string TempPath;
        internal string AppName;
        internal ItemMetadata Metadata;
        internal bool KeepTempFiles;
        internal int WatchdogTimeoutMs;
        internal int SyncWaitMs;
        internal bool FailCloseOnTimeout;
    }

    /// <summary>One item held for an asynchronous evaluation.</summary>
    internal sealed class MailState
    {
        private int _resolutionClaimed;

        internal string EvalId;
        internal object Item;
        internal IntPtr Hwnd;
        internal string ItemType;
        internal string Subject;
        internal ScanContext Ctx;
        internal volatile bool ClearedForSend;
        internal volatile MailVerdict Verdict = MailVerdict.Pending;
        internal DateTime BaselineModTime;
        internal volatile bool BaselineReady;
        internal DlpProgressDialog Progress;
        internal Timer Watchdog;

        /// <summary>True for the first caller only: the verdict and the watchdog race for it.</summary>
        internal bool TryClaimResolution()
        {
            return Interlocked.Exchange(ref _resolutionClaimed, 1) == 0;
        }
    }

    /// <summary>The items under evaluation by EvalId; safe to use from any thread.</summary>
    internal sealed class MailStateTable
    {
        private readonly Dictionary<string, MailState> _states = new Dictionary<string, MailState>();

        internal void Add(MailState state)
        {
            lock (_states)
            {
                _states[state.EvalId] = state;
            }
        }

        internal MailState Get(string evalId)
        {
            lock (_states)
            {
                return _states.TryGetValue(evalId, out MailState state) ? state : null;
            }
        }

        internal void Remove(string evalId)
        {
            lock (_states)
            {
                _states.Remove(evalId);
            }
        }

        /// <summary>Empties the table and returns what it held.</summary>
        internal MailState[] Drain()
        {
            lock (_states)
            {
                MailState[] all = _states.Values.ToArray();
                _states.Clear();
                return all;
            }
        }
    }
}
