/*
 * Intercepts Outlook's ItemSend event and decides, by asking an external evaluator through an
 * EPDLP_IPC object, whether an outgoing item may leave. Every evaluated send first goes through
 * PrepareScan, which skips items whose recipients are all internal, saves the item as a temporary
 * .eml and reads timeout settings from the registry into a ScanContext. Mail and sharing items are
 * then cancelled and scanned on a background task; other items are scanned while ItemSend waits.
 * For the background path, an EvalId property written on the item ties the Outlook item, a
 * one-shot watchdog timer, the verdict posted back through PostToSta and the add-in's own later
 * Send() to one MailState held in _mailStates. An allowed item gets the evaluator's bypass token
 * stamped as a property before it is sent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using Microsoft.Win32;
using FendetroOffice;

namespace VelteTec
{
    public partial class ThisAddIn
    {
        // ── ItemSend handler ────────────────────────────────────────────────────

        private void Application_ItemSend(object Item, ref bool Cancel)
        {
            EtwLogger.LogInfo("[EmailDLP] ItemSend: intercepted");

            // This check has to come before the type test: without it, the add-in's own Send()
            // issued from FinishAllowed would be cancelled and scanned again.
            MailState cleared = FindClearedResend(Item);
            if (cleared != null)
            {
                // An async evaluation for this item finished (allowed); this ItemSend is our own
                // programmatic Send(). Let it through untouched.
                EtwLogger.LogInfo("[EmailDLP] ItemSend: async re-send passthrough (evalId={0})", cleared.EvalId);
                // The re-send ends the evaluation's lifecycle, so the state is dropped here rather
                // than in FinishAllowed. A later Send of the same item therefore starts a fresh
                // evaluation.
                _mailStates.Remove(cleared.EvalId);
                return;
            }

            // The helper returns a type name string; only the exact lowercase values "mail" and
            // "sharing" take the background path.
            string itemType = OutlookItemHelper.TryGetItemTypeName(Item);
            if (itemType == "mail" || itemType == "sharing")
            {
                // Mail and sharing items are evaluated asynchronously.
                TryStartAsyncEvaluation(Item, ref Cancel);
                return;
            }

            // Any other type name, including a failed lookup, falls through to the blocking scan,
            // which lets PrepareScan decide whether the item is supported.
            RunSynchronousItemSend(Item, ref Cancel);
        }

        // ── shared prep: metadata → IPC object → DL gate → .eml save ───────────
        private enum PrepareOutcome { Skip, ScanReady, CapsExceeded, SaveFailed }

        /// <summary>
        /// Skip and CapsExceeded let the send proceed unscanned, SaveFailed makes both runners
        /// block it, and only ScanReady comes with a filled ctx. ctx stays null for every other
        /// outcome, while metadata may already be filled when a later step returns early.
        /// </summary>
        private PrepareOutcome PrepareScan(object Item, out ItemMetadata metadata, out ScanContext ctx)
        {
            metadata = null;
            ctx = null;

            // Items whose metadata cannot be extracted return Skip before anything is written to
            // disk.
            if (!OutlookItemHelper.TryExtractMetadata(Item, out metadata))
            {
                EtwLogger.LogDebug("[EmailDLP] ItemSend: unsupported item type, allowing");
                return PrepareOutcome.Skip;
            }

            EtwLogger.LogInfo("[EmailDLP] ItemSend: type='{0}', subject='{1}', to='{2}'",
                metadata.ItemType, metadata.Subject, metadata.ToRecipients);

            EPDLP_IPC ipc;
            try
            {
                // The IPC object is created before any recipient checks. If construction throws,
                // the method returns Skip, so the item is sent without a scan.
                ipc = new EPDLP_IPC();
            }
            catch (Exception ex)
            {
                EtwLogger.LogWarn("[EmailDLP] Failed to create EPDLP_IPC: {0}, fail-open", ex.ToString());
                return PrepareOutcome.Skip;
            }

            // DL-aware recipient check: a distribution list with external members forces evaluation.
            bool hasDL = false;
            // Starts as true so that a DL whose check never completes still counts as external.
            bool dlHasExternal = true;
            try
            {
                hasDL = OutlookItemHelper.HasDistributionListRecipient(Item);
                if (hasDL)
                {
                    string[] domains = _internalDomains;
                    // Mode 1 treats every DL as external, and an empty domain list does the same.
                    // Mode 2 expands DL members, bounded by _dlMaxDepth and _dlMaxMembers. Any
                    // other value, including 0, compares the DL's own domain against the list.
                    if (_dlCheckMode == 1)
                        dlHasExternal = true;
                    else if (domains == null || domains.Length == 0)
                        dlHasExternal = true;
                    else if (_dlCheckMode == 2)
                        dlHasExternal = OutlookItemHelper.HasExternalDLMember(Item, domains, _dlMaxDepth, _dlMaxMembers);
                    else
                        dlHasExternal = OutlookItemHelper.HasExternalDLDomain(Item, domains);
                    EtwLogger.LogInfo("[EmailDLP] ItemSend: DL detected, mode={0}, hasExternal={1}", _dlCheckMode, dlHasExternal);
                }
            }
            catch (Exception dlEx)
            {
                EtwLogger.LogWarn("[EmailDLP] ItemSend: DL check failed: {0}, treating as external", dlEx.Message);
                // An exception during the DL check is treated as external, which forces a scan.
                dlHasExternal = true;
            }

            // A DL with external members skips the per-address check and goes straight to
            // evaluation. Otherwise To, Cc and Bcc are checked individually, and the item is
            // skipped only if all of them are internal.
            if (!hasDL || !dlHasExternal)
            {
                string allRecipients = JoinRecipients(metadata.ToRecipients, metadata.CcRecipients, metadata.BccRecipients);
                if (!HasExternalRecipient(allRecipients))
                {
                    EtwLogger.LogInfo("[EmailDLP] ItemSend: all recipients internal, skipping evaluation");
                    return PrepareOutcome.Skip;
                }
            }

            EtwLogger.LogInfo("[EmailDLP] ItemSend: external recipients found, proceeding to evaluate");

            // Sender SMTP address, falling back to the plain address.
            try
            {
                // Each step of the sender lookup swallows its own exceptions, so SenderAddress may
                // stay unset without affecting the outcome.
                var currentUser = Application.Session.CurrentUser;
                if (currentUser != null)
                {
                    try
                    {
                        // The property read comes first. The plain Address is used only when that
                        // read throws or returns null or empty.
                        metadata.SenderAddress = currentUser.PropertyAccessor
                            .GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
                    }
                    catch { }
                    if (string.IsNullOrEmpty(metadata.SenderAddress))
                        metadata.SenderAddress = currentUser.Address;
                }
            }
            catch { }

            bool keepTempFiles = false;
            try
            {
                // Only an integer (DWORD) value counts; a missing value or one of another type
                // leaves temp files deleted.
                object regKeepObj = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\FendeTro\EPDLP\config", "OutlookKeepTempFiles", null);
                if (regKeepObj is int regKeepInt) keepTempFiles = (regKeepInt != 0);
            }
            catch { }

            string tmpDir = Path.Combine(Path.GetTempPath(), "VelteTec");
            if (!Directory.Exists(tmpDir)) Directory.CreateDirectory(tmpDir);
            // Format "N" gives 32 hex digits with no hyphens, so each send gets its own file name
            // in the shared temp folder.
            string tempPath = Path.Combine(tmpDir, string.Format("{0}.eml", Guid.NewGuid().ToString("N")));
            EtwLogger.LogDebug("[EmailDLP] ItemSend: saving .eml to '{0}'", tempPath);

            try
            {
                // Attachment caps exceeded → don't evaluate.
                if (!OutlookItemHelper.SaveItemAsEml(Item, tempPath, metadata))
                {
                    EtwLogger.LogWarn("[EmailDLP] ItemSend: attachment caps exceeded, allowing email without DLP scan");
                    return PrepareOutcome.CapsExceeded;
                }
                EtwLogger.LogDebug("[EmailDLP] ItemSend: .eml saved");
            }
            catch (Exception saveEx)
            {
                EtwLogger.LogWarn("[EmailDLP] ItemSend: .eml save failed: {0}", saveEx.Message);
                return PrepareOutcome.SaveFailed;
            }

            // These defaults are used when the config key is missing. In that case no clamping
            // runs, and 600 s stays as it is.
            long remediationDelaySec = 600;
            bool failCloseOnTimeout = false;
            try
            {
                using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fendetro\epdlp\config"))
                {
                    if (regKey != null)
                    {
                        object val = regKey.GetValue("UserEventTimeout");
                        if (val is int userTimeout)
                        {
                            remediationDelaySec = userTimeout;
                        }
                        // Once the key exists, the value is clamped to 25..1800 s whether or not
                        // UserEventTimeout was present. For example, 10 becomes 25 and 3600
                        // becomes 1800.
                        remediationDelaySec = Math.Max(25, Math.Min(remediationDelaySec, 1800));

                        object failCloseObj = regKey.GetValue("OutlookIpcTimeoutFailClose");
                        if (failCloseObj is int failCloseInt) failCloseOnTimeout = (failCloseInt != 0);
                    }
                }
            }
            catch { }

            // Both the synchronous wait and the async watchdog run 60 s past the configured period.
            int syncPeriodMs = (int)(remediationDelaySec * 1000L);
            // With the default of 600 s, syncPeriodMs is 600000 and both the synchronous wait and
            // the watchdog are 660000 ms. With the minimum of 25 s they are 85000 ms.
            int watchdogTimeoutMs = syncPeriodMs + 60000;
            int syncWaitMs = watchdogTimeoutMs;

            // The context carries everything the scan needs, so a background thread can run
            // EvaluateOutlookItem without touching Outlook objects.
            ctx = new ScanContext
            {
                Ipc = ipc,
                TempPath = tempPath,
                AppName = string.Format("Microsoft Outlook {0}", Application.Version),
                Metadata = metadata,
                KeepTempFiles = keepTempFiles,
                WatchdogTimeoutMs = watchdogTimeoutMs,
                SyncWaitMs = syncWaitMs,
                FailCloseOnTimeout = failCloseOnTimeout,
            };
            return PrepareOutcome.ScanReady;
        }

        /// <summary>Deletes the .eml unless OutlookKeepTempFiles is set.</summary>
        private static void DeleteTempEml(ScanContext ctx)
        {
            // Returns without doing anything when ctx is null, which is the case for every
            // PrepareScan outcome other than ScanReady.
            if (ctx == null || string.IsNullOrEmpty(ctx.TempPath)) return;
            if (ctx.KeepTempFiles)
            {
                EtwLogger.LogInfo("[EmailDLP] ItemSend: keeping .eml for troubleshooting: '{0}'", ctx.TempPath);
                return;
            }
            try
            {
                if (File.Exists(ctx.TempPath)) File.Delete(ctx.TempPath);
            }
            catch { }
        }

        // ── synchronous runner: items other than mail / sharing ───────────────

        private void RunSynchronousItemSend(object Item, ref bool Cancel)
        {
            // Stays true on Skip, CapsExceeded and exceptions, so the finally block schedules the
            // compose window to close unless Cancel was set.
            bool allowed = true;
            IntPtr hwnd = IntPtr.Zero;
            ScanContext ctx = null;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                ItemMetadata metadata;
                // PrepareScan exceptions are caught by the outer catch below, which leaves Cancel
                // untouched, so the send proceeds.
                PrepareOutcome outcome = PrepareScan(Item, out metadata, out ctx);

                // Compose window handle, captured before the progress dialog is shown.
                try { hwnd = ComposeWindowHelper.GetOleHwnd(GetItemInspector(Item)); } catch { }

                // The hwnd was already captured, so even a skipped item reaches the finally block
                // with allowed true and has its compose window closed after the send.
                if (outcome == PrepareOutcome.Skip || outcome == PrepareOutcome.CapsExceeded)
                    return;

                if (outcome == PrepareOutcome.SaveFailed)
                {
                    // The email could not be inspected — fail closed so content never leaves unscanned.
                    Cancel = true;
                    System.Windows.Forms.MessageBox.Show(
                        "The item could not be saved for DLP inspection.\r\n\r\nPlease try again.",
                        "Microsoft Office",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }

                EtwLogger.LogInfo("[EmailDLP] EvaluateOutlookItem: calling IPC, file='{0}', timeout={1}ms",
                    ctx.TempPath, ctx.SyncWaitMs);

                string newBypassToken = null;
                bool resultAllowed = true;
                string resultToken = null;
                // The event is the only handoff from the worker. The results written by the worker
                // are read only after Wait returns true.
                ManualResetEventSlim completed = new ManualResetEventSlim(false);
                // ContinueWith with default options also runs when EvaluateOutlookItem throws. The
                // event is then still set, and resultAllowed keeps its initial true, so the send
                // is allowed without a token.
                System.Threading.Tasks.Task.Run(() =>
                {
                    string t;
                    bool r = ctx.Ipc.EvaluateOutlookItem(
                        ctx.TempPath, ctx.AppName, ctx.Metadata.ItemType, ctx.Metadata.BccRecipients, out t);
                    resultAllowed = r;
                    resultToken = t;
                }).ContinueWith(_ => completed.Set());

                using (DlpProgressDialog progress = new DlpProgressDialog())
                {
                    progress.Show();
                    try
                    {
                        // On timeout the worker keeps running, but its later writes to
                        // resultAllowed and resultToken are never read.
                        if (completed.Wait(ctx.SyncWaitMs))
                        {
                            allowed = resultAllowed;
                            newBypassToken = resultToken;
                        }
                        else if (ctx.FailCloseOnTimeout)
                        {
                            EtwLogger.LogWarn("[EmailDLP] EvaluateOutlookItem: IPC timed out after {0}ms, blocking email (fail-close)", ctx.SyncWaitMs);
                            allowed = false;
                        }
                        else
                        {
                            EtwLogger.LogWarn("[EmailDLP] EvaluateOutlookItem: IPC timed out after {0}ms, allowing email (fail-open)", ctx.SyncWaitMs);
                            allowed = true;
                        }
                    }
                    finally
                    {
                        progress.Close();
                    }
                }

                EtwLogger.LogInfo("[EmailDLP] EvaluateOutlookItem: result={0} (Cancel={1})", allowed, !allowed);

                // Without a token the item is still sent. Only the stamped property lets a later
                // stage skip re-evaluating it.
                if (allowed)
                {
                    if (!string.IsNullOrEmpty(newBypassToken))
                    {
                        StampSkipHeader(Item, newBypassToken);
                        EtwLogger.LogInfo("[EmailDLP] X-Fendetro-Skip: stamped bypass token");
                    }
                    else
                        EtwLogger.LogWarn("[EmailDLP] Allowed but no bypass token received, proxy will re-evaluate");
                }
                else
                {
                    Cancel = true;
                }

                EtwLogger.LogInfo("[EmailDLP] Timing: total={0}ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Exceptions leave Cancel as it came in, so an unexpected failure here normally
                // lets the item go.
                EtwLogger.LogError("[EmailDLP] ItemSend: exception: {0}", ex.ToString());
            }
            finally
            {
                // Runs on every path. The window action depends on the final Cancel, so a block
                // re-activates the compose window after 1 s and an allowed send closes it after 2
                // s.
                DeleteTempEml(ctx);

                // Close the compose window after an allowed send, re-activate it after a block.
                if (allowed && !Cancel)
                    ScheduleInspectorCloseByHwnd(hwnd);
                else if (Cancel)
                    ScheduleComposeActivateByHwnd(hwnd);

                EtwLogger.LogInfo("[EmailDLP] ItemSend: end, Cancel={0}", Cancel);
            }
        }

        // ── resend detection ──────────────────────────────────────────────────

        private MailState FindClearedResend(object item)
        {
            // ReadEvalId yields null for anything but mail and sharing items, so other types never
            // match here.
            string evalId = ReadEvalId(item);
            if (string.IsNullOrEmpty(evalId)) return null;
            MailState state = _mailStates.Get(evalId);
            return (state != null && state.ClearedForSend) ? state : null;
        }

        // ── asynchronous runner (mail and sharing items) ──────────────────────

        private void TryStartAsyncEvaluation(object Item, ref bool Cancel)
        {
            // An EvalId whose state is gone, because it was blocked, held or its send failed, does
            // not block. A new evaluation then overwrites the property.
            string existing = ReadEvalId(Item);
            if (!string.IsNullOrEmpty(existing))
            {
                MailState pending = _mailStates.Get(existing);
                if (pending != null && !pending.ClearedForSend)
                {
                    // Same item already being evaluated (double Send / double-click) — drop silently.
                    EtwLogger.LogInfo("[EmailDLP] async: already evaluating (evalId={0}), cancelling duplicate Send", existing);
                    Cancel = true;
                    return;
                }
            }

            ItemMetadata metadata;
            ScanContext ctx;
            PrepareOutcome outcome;
            // PrepareScan exceptions return before Cancel is set, so the original Send proceeds
            // unscanned.
            try
            {
                outcome = PrepareScan(Item, out metadata, out ctx);
            }
            catch (Exception ex)
            {
                EtwLogger.LogError("[EmailDLP] async PrepareScan failed: {0}, fail-open", ex.ToString());
                return;
            }

            // ctx is null for these outcomes, so DeleteTempEml returns immediately.
            if (outcome == PrepareOutcome.Skip || outcome == PrepareOutcome.CapsExceeded)
            {
                DeleteTempEml(ctx);
                return;
            }
            if (outcome == PrepareOutcome.SaveFailed)
            {
                DeleteTempEml(ctx);
                Cancel = true;
                System.Windows.Forms.MessageBox.Show(
                    "The item could not be saved for DLP inspection.\r\n\r\nPlease try again.",
                    "Microsoft Office",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            IntPtr hwnd = IntPtr.Zero;
            IntPtr explorerHwnd = IntPtr.Zero;
            bool wasDocked = false;
            try
            {
                // Resolve the compose window against the active explorer, popping an inline reply out if needed.
                try { explorerHwnd = ComposeWindowHelper.GetOleHwnd(Application.ActiveExplorer()); } catch { }
                // If the helper throws, hwnd stays zero, and the later foreground and close calls
                // get IntPtr.Zero.
                hwnd = ComposeWindowHelper.EnsurePoppedOut(Item, explorerHwnd, out wasDocked);
                EtwLogger.LogInfo("[EmailDLP] async window resolve: composeHwnd={0} explorerHwnd={1} wasDocked={2}", hwnd, explorerHwnd, wasDocked);
            }
            catch (Exception hwndEx)
            {
                EtwLogger.LogWarn("[EmailDLP] async pop-out / window resolve failed: {0}", hwndEx.Message);
            }

            // The id is written onto the item itself so that the re-entrant ItemSend raised by the
            // add-in's own Send() can find this state through FindClearedResend.
            string evalId = Guid.NewGuid().ToString("N");
            WriteEvalId(Item, evalId);

            MailState state = new MailState
            {
                EvalId = evalId,
                Item = Item,
                Hwnd = hwnd,
                ItemType = ctx.Metadata.ItemType,
                Subject = ctx.Metadata.Subject,
                Ctx = ctx,
            };
            // The state is registered before the scan starts, so a second Send click during the
            // scan finds it and is cancelled as a duplicate.
            _mailStates.Add(state);

            // Save the item and capture its modification time on the STA so later edits can be detected.
            Cancel = true;
            // The user's Send is always cancelled on this path, and the item leaves only through
            // TrySendItem in FinishAllowed. The baseline is posted rather than run inline, so it
            // is taken after ItemSend returns; if it fails, BaselineReady stays false and no edit
            // check is made.
            PostToSta(() =>
            {
                try
                {
                    OutlookItemHelper.TrySaveItem(state.Item);
                    state.BaselineModTime = OutlookItemHelper.GetModificationTime(state.Item);
                    state.BaselineReady = true;
                    EtwLogger.LogInfo("[EmailDLP] async: modification baseline set (evalId={0})", state.EvalId);
                }
                catch (Exception bex)
                {
                    EtwLogger.LogWarn("[EmailDLP] async: baseline capture failed: {0}", bex.Message);
                }
            });

            // Progress dialog.
            try
            {
                // A failure to show the dialog is logged and ignored; CloseProgress copes with a
                // null Progress.
                state.Progress = new DlpProgressDialog();
                state.Progress.Show();
            }
            catch (Exception pex)
            {
                EtwLogger.LogDebug("[EmailDLP] async: progress dialog failed: {0}", pex.Message);
            }

            // Watchdog: resolves the item if the scan never reports back.
            state.Watchdog = new Timer(_ => ResolveTimeout(state), null, ctx.WatchdogTimeoutMs, Timeout.Infinite);

            EtwLogger.LogInfo("[EmailDLP] async: started background scan (evalId={0})", evalId);

            // The IPC call runs on the thread pool so Outlook's UI thread is not blocked while the
            // evaluator works. The watchdog created just above is a one-shot timer (period
            // Infinite) that fires once after WatchdogTimeoutMs.
            System.Threading.Tasks.Task.Run(() => BackgroundScan(state));
        }

        /// <summary>
        /// Runs off the UI thread and touches only the ScanContext, never the Outlook item. Any
        /// exception is treated as allowed.
        /// </summary>
        private void BackgroundScan(MailState state)
        {
            bool allowed = true;
            string token = null;
            try
            {
                allowed = state.Ctx.Ipc.EvaluateOutlookItem(
                    state.Ctx.TempPath, state.Ctx.AppName, state.Ctx.Metadata.ItemType,
                    state.Ctx.Metadata.BccRecipients, out token);
                EtwLogger.LogInfo("[EmailDLP] async scan complete: allowed={0} (evalId={1})", allowed, state.EvalId);
            }
            catch (Exception ex)
            {
                EtwLogger.LogError("[EmailDLP] async scan exception: {0} (evalId={1}), fail-open", ex.ToString(), state.EvalId);
                allowed = true;
            }
            // The verdict is marshalled to the STA because ResolveVerdict works on the Outlook
            // item and on window handles.
            PostToSta(() => ResolveVerdict(state, allowed, token));
        }

        /// <summary>
        /// Called from the timer thread, so all the work is posted to the STA, where it races with
        /// ResolveVerdict.
        /// </summary>
        private void ResolveTimeout(MailState state)
        {
            PostToSta(() =>
            {
                // TryClaimResolution lets only the first of the verdict and the watchdog act; the
                // later one returns here.
                if (!state.TryClaimResolution()) return;
                EtwLogger.LogWarn("[EmailDLP] async: watchdog fired (kernel/IPC unresponsive), last-resort failClose={0}, evalId={1}",
                    state.Ctx.FailCloseOnTimeout, state.EvalId);
                // If the fail-close setting is off, a timed-out scan is allowed with no token, so
                // the item is sent without the bypass property.
                if (state.Ctx.FailCloseOnTimeout)
                    FinishBlockedOrHeld(state, isTimeout: true);
                else
                    FinishAllowed(state, null);
            });
        }

        private void ResolveVerdict(MailState state, bool allowed, string token)
        {
            // Returns when the watchdog already resolved this state; a late verdict then has no
            // effect.
            if (!state.TryClaimResolution()) return;

            // Disposing the timer after claiming the resolution keeps it from posting a redundant
            // timeout.
            try { state.Watchdog?.Dispose(); } catch { }

            if (allowed)
                FinishAllowed(state, token);
            else
                FinishBlockedOrHeld(state, isTimeout: false);
        }

        /// <summary>
        /// Safe to call more than once: it nulls Progress, so later calls find nothing to close.
        /// </summary>
        private static void CloseProgress(MailState state)
        {
            try
            {
                state.Progress?.Close();
                state.Progress?.Dispose();
            }
            catch { }
            state.Progress = null;
        }

        /// <summary>
        /// Runs on the STA, either from a verdict or from a fail-open watchdog. When the item was
        /// sent, the state stays in _mailStates until the re-entrant ItemSend removes it; on every
        /// other exit it is removed here.
        /// </summary>
        private void FinishAllowed(MailState state, string token)
        {
            try
            {
                CloseProgress(state);

                // The check runs only if the baseline was captured. For an item edited after the
                // save, the scanned .eml no longer matches what would be sent.
                if (state.BaselineReady && OutlookItemHelper.IsItemModified(state.Item, state.BaselineModTime))
                {
                    EtwLogger.LogWarn("[EmailDLP] async: item modified during scan, holding (evalId={0})", state.EvalId);
                    state.Verdict = MailVerdict.Blocked;
                    ComposeWindowHelper.Foreground(state.Hwnd);
                    DlpErrorToast.Show(
                        "The email changed during analysis and was not sent. Click Send to scan the updated message.",
                        "Microsoft Outlook");
                    // ClearedForSend stays false and the state is gone, so the user's next Send
                    // starts a new evaluation of the edited item.
                    _mailStates.Remove(state.EvalId);
                    return;
                }

                if (!string.IsNullOrEmpty(token))
                {
                    StampSkipHeader(state.Item, token);
                    EtwLogger.LogInfo("[EmailDLP] async allow: stamped bypass token (evalId={0})", state.EvalId);
                }
                else
                {
                    EtwLogger.LogWarn("[EmailDLP] async allow: no bypass token, proxy will re-evaluate (evalId={0})", state.EvalId);
                }

                state.ClearedForSend = true;   // our own Send() below must pass ItemSend through
                state.Verdict = MailVerdict.Allowed;

                // The flag must already be set, because Send() raises ItemSend synchronously on
                // this thread.
                if (TrySendItem(state.Item))
                    ScheduleInspectorCloseByHwnd(state.Hwnd);
                else
                {
                    // Send itself failed — clear the marker so the next manual Send re-evaluates.
                    EtwLogger.LogWarn("[EmailDLP] async allow: programmatic Send failed (evalId={0})", state.EvalId);
                    _mailStates.Remove(state.EvalId);
                }
            }
            catch (Exception ex)
            {
                EtwLogger.LogError("[EmailDLP] async allow handling failed: {0}", ex.ToString());
                _mailStates.Remove(state.EvalId);
            }
            finally
            {
                // The .eml is deleted on every exit from this method, unless KeepTempFiles is set.
                DeleteTempEml(state.Ctx);
            }
        }

        /// <summary>
        /// Shared blocked / held-timeout handling: brings the compose window forward and keeps the item unsent.
        /// </summary>
        private void FinishBlockedOrHeld(MailState state, bool isTimeout)
        {
            try
            {
                CloseProgress(state);
                ComposeWindowHelper.Foreground(state.Hwnd);
                // The timeout variant also shows an error toast. A plain block only brings the
                // compose window forward, with no toast from here.
                state.Verdict = isTimeout ? MailVerdict.HeldTimeout : MailVerdict.Blocked;
                if (isTimeout)
                    DlpErrorToast.Show(
                        "Error sending email. Please try again, or contact your administrator if the problem continues.",
                        "Microsoft Outlook");
                EtwLogger.LogInfo("[EmailDLP] async: item held in compose (timedOut={0}, evalId={1})", isTimeout, state.EvalId);
            }
            catch (Exception ex)
            {
                EtwLogger.LogError("[EmailDLP] async block handling failed: {0}", ex.ToString());
            }
            finally
            {
                // Evaluation is over: forget the state and delete the .eml.
                _mailStates.Remove(state.EvalId);
                DeleteTempEml(state.Ctx);
            }
        }

        /// <summary>
        /// Returns false for any type other than MailItem or SharingItem, and when Send throws.
        /// </summary>
        private static bool TrySendItem(object item)
        {
            try
            {
                if (item is Outlook.MailItem mail) { mail.Send(); return true; }
                if (item is Outlook.SharingItem sharing) { sharing.Send(); return true; }
            }
            catch (Exception ex)
            {
                EtwLogger.LogWarn("[EmailDLP] TrySendItem failed: {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// With no captured context, the action runs inline on the calling thread, which for
        /// BackgroundScan and the watchdog is a pool thread.
        /// </summary>
        private void PostToSta(Action action)
        {
            SynchronizationContext sc = _staContext;
            if (sc != null)
                sc.Post(_ => action(), null);
            else
                action();
        }

        // ── EvalId property helpers ───────────────────────────────────────────

        private void WriteEvalId(object item, string evalId)
        {
            // Failures are only logged. The item then has no EvalId, so duplicate Sends and the
            // add-in's own re-send cannot find its state.
            try
            {
                Outlook.PropertyAccessor pa = GetPropertyAccessor(item);
                if (pa != null) pa.SetProperty(EVAL_ID_PROPERTY, evalId);
            }
            catch (Exception ex)
            {
                EtwLogger.LogDebug("[EmailDLP] WriteEvalId failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns null for other item types, for a missing property and for any read error, and
        /// callers treat null as no evaluation in progress.
        /// </summary>
        private string ReadEvalId(object item)
        {
            try
            {
                Outlook.PropertyAccessor pa = GetPropertyAccessor(item);
                if (pa != null)
                    return pa.GetProperty(EVAL_ID_PROPERTY) as string;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only mail and sharing items get an EvalId, which matches the two types sent through the
        /// background path.
        /// </summary>
        private static Outlook.PropertyAccessor GetPropertyAccessor(object item)
        {
            if (item is Outlook.MailItem m) return m.PropertyAccessor;
            if (item is Outlook.SharingItem s) return s.PropertyAccessor;
            return null;
        }

        // ── compose-window helpers shared by sync + async paths ───────────────

        /// <summary>Extracts the Inspector from any Outlook item type, or null.</summary>
        private static object GetItemInspector(object item)
        {
            // COM failures when opening an inspector are swallowed and yield null.
            // ComposeWindowHelper.GetOleHwnd then receives null.
            try
            {
                if (item is Outlook.MailItem m) return m.GetInspector;
                if (item is Outlook.MeetingItem mt) return mt.GetInspector;
                if (item is Outlook.SharingItem sh) return sh.GetInspector;
                if (item is Outlook.TaskItem t) return t.GetInspector;
            }
            catch { }
            return null;
        }

        /// <summary>Posts WM_CLOSE to the compose window by HWND after 2 s.</summary>
        private void ScheduleInspectorCloseByHwnd(IntPtr hwnd)
        {
            // A zero handle means no compose window was resolved, so nothing is scheduled.
            if (hwnd == IntPtr.Zero) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The delay runs on a pool thread so ItemSend and FinishAllowed return first and
                // Outlook can finish the send.
                Thread.Sleep(2000);
                try
                {
                    // Re-checked after the delay, because the window may already be gone or the
                    // handle no longer a compose window.
                    if (ComposeWindowHelper.IsComposeWindow(hwnd))
                    {
                        PostMessage(hwnd, 0x0010u, IntPtr.Zero, IntPtr.Zero);
                        EtwLogger.LogDebug("[EmailDLP] Posted WM_CLOSE to compose window hwnd={0}", hwnd);
                    }
                    else
                        EtwLogger.LogDebug("[EmailDLP] Compose window hwnd={0} no longer valid, skipping close", hwnd);
                }
                catch (Exception ex) { EtwLogger.LogDebug("[EmailDLP] ScheduleInspectorCloseByHwnd: {0}", ex.Message); }
            });
        }

        /// <summary>Activates the compose window by HWND after 1 s.</summary>
        private void ScheduleComposeActivateByHwnd(IntPtr hwnd)
        {
            // A zero handle means no compose window was resolved, so nothing is scheduled.
            if (hwnd == IntPtr.Zero) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(1000);
                try
                {
                    if (ComposeWindowHelper.IsComposeWindow(hwnd))
                    {
                        ComposeWindowHelper.Foreground(hwnd);
                        EtwLogger.LogDebug("[EmailDLP] Activated compose window hwnd={0}", hwnd);
                    }
                }
                catch (Exception ex) { EtwLogger.LogDebug("[EmailDLP] ScheduleComposeActivateByHwnd: {0}", ex.Message); }
            });
        }

        /// <summary>
        /// A failure here is only logged, so an allowed item is still sent, just without the bypass
        /// property.
        /// </summary>
        private void StampSkipHeader(object item, string bypassToken)
        {
            try
            {
                Outlook.PropertyAccessor pa = null;
                // The item types are distinct, so at most one of these tests matches.
                if (item is Outlook.MailItem mail) pa = mail.PropertyAccessor;
                if (item is Outlook.MeetingItem mtg) pa = mtg.PropertyAccessor;
                if (item is Outlook.SharingItem sharing) pa = sharing.PropertyAccessor;
                if (item is Outlook.TaskItem task) pa = task.PropertyAccessor;
                if (pa != null)
                    pa.SetProperty(SKIP_HEADER_PROPERTY, bypassToken);
            }
            catch (Exception ex)
            {
                EtwLogger.LogDebug("[EmailDLP] X-Fendetro-Skip: failed to set property: {0}", ex.Message);
            }
        }

        /// <summary>Load internal domain list and DL check settings from registry.</summary>
        private void LoadInternalDomains()
        {
            // A missing key or value leaves the current settings in place. An exception stops
            // reading at the failing value, so earlier values stay applied.
            try
            {
                using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fendetro\epdlp\config"))
                {
                    if (regKey != null)
                    {
                        object domainsVal = regKey.GetValue("OutlookInternalDomains");
                        if (domainsVal != null)
                        {
                            // Domains are lowercased and split on ';' and spaces, with empty entries
                            // dropped. For example, "Corp.com; ;*.example.org" becomes ["corp.com",
                            // "*.example.org"].
                            string[] domains = domainsVal.ToString().ToLower().Split(
                                new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // The whole array is swapped in one step. Readers copy the field to a
                            // local first, so each check works against a single consistent list.
                            Interlocked.Exchange(ref _internalDomains, domains);
                            EtwLogger.LogDebug("[EmailDLP] Loaded {0} internal domains", domains.Length);
                        }

                        object modeVal = regKey.GetValue("OutlookDLCheckMode");
                        // The mode is taken as stored with no range check, and values other than 1
                        // and 2 fall to the domain comparison in PrepareScan.
                        if (modeVal is int mode) _dlCheckMode = mode;

                        object depthVal = regKey.GetValue("OutlookDLMaxDepth");
                        // Clamped to 1..15, so 0 becomes 1 and 20 becomes 15.
                        if (depthVal is int depth) _dlMaxDepth = Math.Max(1, Math.Min(depth, 15));

                        object membersVal = regKey.GetValue("OutlookDLMaxMembers");
                        // Clamped to 10..10000, so 5 becomes 10 and 50000 becomes 10000.
                        if (membersVal is int members) _dlMaxMembers = Math.Max(10, Math.Min(members, 10000));
                    }
                }
            }
            catch (Exception ex)
            {
                EtwLogger.LogWarn("[EmailDLP] Failed to load internal domains: {0}", ex.Message);
            }
        }

        /// <summary>Returns true if any non-internal recipient exists (or internal domains not configured).</summary>
        private bool HasExternalRecipient(string allRecipients)
        {
            // An empty or missing domain list makes every recipient external, so every item is
            // scanned.
            string[] domains = _internalDomains;
            if (domains == null || domains.Length == 0)
                return true;
            // No recipients at all counts as internal, and the item is then skipped.
            if (string.IsNullOrWhiteSpace(allRecipients))
                return false;

            foreach (string addr in allRecipients.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string lower = addr.Trim().ToLower();
                int atIdx = lower.IndexOf('@');
                // An entry with no '@', such as a bare display name, counts as external and forces
                // a scan.
                if (atIdx < 0)
                {
                    EtwLogger.LogWarn("[EmailDLP] HasExternalRecipient: address '{0}' has no domain, treating as external", lower);
                    return true;
                }
                string recipientDomain = lower.Substring(atIdx + 1);

                bool matched = false;
                foreach (string d in domains)
                {
                    if (MatchesDomainPattern(recipientDomain, d)) { matched = true; break; }
                }
                // One unmatched recipient is enough to return true, and the remaining addresses
                // are not checked.
                if (!matched) return true;
            }
            return false;
        }

        /// <summary>
        /// Both arguments are compared as given; callers pass lowercase values, so the match is
        /// effectively case-insensitive.
        /// </summary>
        internal static bool MatchesDomainPattern(string domain, string pattern)
        {
            // Without '*' the pattern matches the domain itself or any subdomain. "corp.com"
            // matches "mail.corp.com" but not "notcorp.com", and '?' is literal here.
            if (!pattern.Contains("*"))
                return domain == pattern || domain.EndsWith("." + pattern);
            // Backtracking wildcard match: '?' matches one character, and '*' matches any run,
            // retried one character longer on each mismatch.
            int di = 0, pi = 0, starPi = -1, starDi = -1;
            while (di < domain.Length)
            {
                if (pi < pattern.Length && (pattern[pi] == domain[di] || pattern[pi] == '?'))
                    { di++; pi++; continue; }
                if (pi < pattern.Length && pattern[pi] == '*')
                    { starPi = pi; starDi = di; pi++; continue; }
                // Mismatch after a '*': that star absorbs one more character and matching resumes
                // just after it. "*.example.org" matches "a.example.org" but not "example.org",
                // because the pattern's '.' must still be matched.
                if (starPi >= 0)
                    { pi = starPi + 1; starDi++; di = starDi; continue; }
                return false;
            }
            while (pi < pattern.Length && pattern[pi] == '*') pi++;
            // Trailing stars may match nothing, so "corp*" matches "corp".
            return pi == pattern.Length;
        }

        /// <summary>
        /// Produces one ';'-separated string in the form HasExternalRecipient splits.
        /// </summary>
        private static string JoinRecipients(params string[] lists)
        {
            return string.Join(";", System.Linq.Enumerable.Where(lists, s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>
        /// Pending evaluations are abandoned: watchdogs are disposed so no timeout posts after
        /// shutdown, and open progress dialogs are closed.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            _domainRefreshTimer?.Dispose();
            _domainRefreshTimer = null;
            try
            {
                // Drain returns the pending states; each dispose and close is wrapped so one
                // failure does not stop the rest.
                MailState[] pending = _mailStates.Drain();
                for (int i = 0; i < pending.Length; i++)
                {
                    try { pending[i].Watchdog?.Dispose(); } catch { }
                    CloseProgress(pending[i]);
                }
            }
            catch { }
            EtwLogger.LogInfo("[EmailDLP] ThisAddIn_Shutdown");
        }

        /// <summary>
        /// FinishInitialization calls this before OnStartup, so both handlers are attached before
        /// startup runs.
        /// </summary>
        private void InternalStartup()
        {
            Startup += new EventHandler(ThisAddIn_Startup);
            Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }
    }
}
