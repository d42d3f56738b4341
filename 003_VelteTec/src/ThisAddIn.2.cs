/*
 * Intercepts Outlook's send event and, for items with external recipients, saves the item as an
 * .eml file and hands it to a separate evaluator over an IPC helper, then cancels or allows the
 * send. ItemSend drives the flow: it extracts metadata, checks distribution lists and recipient
 * domains against the configured internal domains, resolves the sender, and saves the file. It
 * then waits for the evaluator on a background task while a progress dialog shows, within a
 * registry-configured timeout. Settings come from the registry and are shared through fields read
 * by both the send handler and the domain matcher. After each send decision, a thread-pool worker
 * either closes the compose window or brings it back to the front.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Office = Microsoft.Office.Core;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using FendetroOffice;
using System.Threading;
using Exception = System.Exception;

namespace VelteTec
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Type.Missing, the placeholder COM interop accepts for omitted optional arguments.
        /// </summary>
        object missing = Type.Missing;

        /// <summary>
        /// The host calls this constructor; the distribution-list limits start at 5 and 1000, which
        /// lie inside the ranges LoadInternalDomains clamps registry values to.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(global::Microsoft.Office.Tools.Outlook.Factory factory, global::System.IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            this._dlMaxDepth = 5;
            this._dlMaxMembers = 1000;
            Globals.Factory = factory;
        }

        #region Event Handlers

        /// <summary>
        /// Runs on Outlook's thread for every outgoing item, and setting Cancel to true stops the
        /// send. Most failure paths leave Cancel untouched and let the item go: an unsupported item
        /// type, an IPC helper that can't be built, attachment caps being exceeded, an IPC timeout
        /// in fail-open mode, or any exception caught at the end. Only an .eml save failure, a
        /// timeout in fail-close mode, or a deny result block the send.
        /// </summary>
        private void Application_ItemSend(object Item, ref bool Cancel)
        {
            EtwLogger.LogInfo("[EmailDLP] ItemSend: intercepted");
            EPDLP_IPC ipcHelper = null;
            string tempPath = null;
            bool isAllowed = true;
            string bypassToken = null;
            string subject = null;
            bool keepTempFiles = false;
            // A debug switch: any nonzero DWORD keeps the saved .eml on disk after the send. A
            // missing value or one of another type leaves deletion on.
            try
            {
                // Read debug flag to retain temporary files
                var regVal = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\FendeTro\EPDLP\config",
                    "OutlookKeepTempFiles",
                    null);
                if (regVal is int iVal)
                    keepTempFiles = iVal != 0;
            }
            catch
            {
                // ignore
            }
            // Elapsed milliseconds are sampled after each stage and logged together at the end as
            // the cumulative times of each step.
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                ItemMetadata metadata;
                // Items the helper can't read metadata from pass through unchecked. The finally
                // block still runs with isAllowed true and subject null, so a close worker is
                // queued that can't match any window.
                if (!OutlookItemHelper.TryExtractMetadata(Item, out metadata))
                {
                    EtwLogger.LogDebug("[EmailDLP] ItemSend: unsupported item type, allowing");
                    return;
                }
                long tMetadata = swTotal.ElapsedMilliseconds;

                EtwLogger.LogInfo("[EmailDLP] ItemSend: type='{0}', subject='{1}', to='{2}'",
                    metadata.ItemType, metadata.Subject, metadata.ToRecipients);

                subject = metadata.Subject;

                try
                {
                    // Creation happens before any recipient work, so if it throws the item is
                    // allowed without evaluation.
                    ipcHelper = new EPDLP_IPC();
                }
                catch (Exception ex)
                {
                    EtwLogger.LogWarn("[EmailDLP] Failed to create EPDLP_IPC: {0}, fail-open", ex.ToString());
                    return;
                }
                long tIpcInit = swTotal.ElapsedMilliseconds;

                // hasExternal starts true so that a failed or skipped DL check counts as external.
                // It only matters when hasDistList is true, because the test below short-circuits
                // on !hasDistList.
                bool hasDistList = false;
                bool hasExternal = true;
                try
                {
                    hasDistList = OutlookItemHelper.HasDistributionListRecipient(Item);
                    if (hasDistList)
                    {
                        var internalDomains = _internalDomains; // volatile read
                        // Mode 1 skips DL inspection. With no internal domains configured every DL
                        // counts as external. Mode 2 walks DL members by address, up to the depth
                        // and member limits. Any other mode value, including 0 and unknown
                        // numbers, uses the display-text check.
                        if (_dlCheckMode == 1)
                        {
                            // Mode 1: old config-based behaviour — always evaluate when DL present
                            hasExternal = true;
                        }
                        else if (internalDomains == null || internalDomains.Length == 0)
                        {
                            hasExternal = true;
                        }
                        else if (_dlCheckMode == 2)
                        {
                            // Mode 2: SMTP address check
                            hasExternal = OutlookItemHelper.HasExternalDLMember(
                                Item, internalDomains, _dlMaxDepth, _dlMaxMembers);
                        }
                        else
                        {
                            // Mode 0 (default): display text, pure in-memory
                            hasExternal = OutlookItemHelper.HasExternalDLDomain(Item, internalDomains);
                        }
                        EtwLogger.LogInfo("[EmailDLP] ItemSend: DL detected, mode={0}, hasExternal={1}",
                            _dlCheckMode, hasExternal);
                    }
                }
                catch (Exception ex)
                {
                    // Any DL inspection error leads to a full evaluation rather than a skip.
                    EtwLogger.LogWarn("[EmailDLP] ItemSend: DL check failed: {0}, treating as external", ex.Message);
                    hasExternal = true;
                }

                if (!hasDistList || !hasExternal)
                {
                    var allRecipients = JoinRecipients(
                        metadata.ToRecipients, metadata.CcRecipients, metadata.BccRecipients);
                    if (!HasExternalRecipient(allRecipients))
                    {
                        EtwLogger.LogInfo("[EmailDLP] ItemSend: all recipients internal, skipping evaluation (elapsed={0}ms)", swTotal.ElapsedMilliseconds);
                        return;
                    }
                }
                long tRecipientCheck = swTotal.ElapsedMilliseconds;
                EtwLogger.LogInfo("[EmailDLP] ItemSend: external recipients found, proceeding to evaluate");

                try
                {
                    // The sender address is filled in before the .eml is written, because
                    // SaveItemAsEml receives the metadata. A MAPI string property is tried first,
                    // and the recipient's Address is used when that read throws or returns empty.
                    // Failure here leaves SenderAddress as it was.
                    var senderRecipient = Application.Session.CurrentUser;
                    if (senderRecipient != null)
                    {
                        try
                        {
                            metadata.SenderAddress = senderRecipient.PropertyAccessor
                                .GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
                        }
                        catch { }
                        if (string.IsNullOrEmpty(metadata.SenderAddress))
                            metadata.SenderAddress = senderRecipient.Address;
                    }
                }
                catch { }
                long tSenderResolve = swTotal.ElapsedMilliseconds;

                string tempDir = Path.Combine(Path.GetTempPath(), "VelteTec");
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);

                // A GUID in "N" format gives a unique file name per send, so concurrent sends
                // don't collide in the shared temp folder.
                tempPath = Path.Combine(tempDir, string.Format("{0}.eml", Guid.NewGuid().ToString("N")));
                EtwLogger.LogDebug("[EmailDLP] ItemSend: saving .eml to '{0}'", tempPath);

                try
                {
                    // A false return means attachment size or count caps were hit. The item is
                    // then allowed unscanned, unlike a thrown error, which blocks.
                    if (!OutlookItemHelper.SaveItemAsEml(Item, tempPath, metadata))
                    {
                        EtwLogger.LogWarn("[EmailDLP] ItemSend: attachment caps exceeded, allowing email without DLP scan");
                        return;
                    }
                    EtwLogger.LogDebug("[EmailDLP] ItemSend: .eml saved");
                }
                catch (Exception ex)
                {
                    EtwLogger.LogWarn("[EmailDLP] ItemSend: .eml save failed: {0}", ex.Message);
                    // A save error blocks the send and tells the user to retry. The finally block
                    // then schedules reactivation of the compose window.
                    Cancel = true;
                    System.Windows.Forms.MessageBox.Show(
                                   "The item could not be saved for DLP inspection.\r\n\r\n" +
                                   "Please try again.",
                                   "Microsoft Office",
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Stop);
                    return;
                }
                long tEmlSave = swTotal.ElapsedMilliseconds;

                string appName = string.Format("Microsoft Outlook {0}", Application.Version);

                // Configurable IPC timeout (default 65 seconds)
                int ipcTimeoutMs = 65000;
                bool ipcTimeoutFailClose = false; // default: fail-open
                try
                {
                    // The timeout is clamped only when the config key exists, and a missing key
                    // keeps 65000 ms. With the key present, a value of 1000 becomes 5000 and
                    // 600000 becomes 300000. Non-DWORD values are ignored.
                    using (var hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fendetro\epdlp\config"))
                    {
                        if (hklm != null)
                        {
                            var val = hklm.GetValue("OutlookIpcTimeoutMs");
                            if (val is int intVal)
                                ipcTimeoutMs = intVal;
                            ipcTimeoutMs = Math.Max(5000, Math.Min(ipcTimeoutMs, 300000)); // clamp 5s-5min
                            var failCloseVal = hklm.GetValue("OutlookIpcTimeoutFailClose");
                            if (failCloseVal is int failClose)
                                ipcTimeoutFailClose = failClose != 0; // 1 = fail-close, 0 = fail-open
                        }
                    }
                }
                catch { }

                EtwLogger.LogInfo("[EmailDLP] EvaluateOutlookItem: calling IPC, file='{0}', timeout={1}ms", tempPath, ipcTimeoutMs);

                // Run the IPC call on a background thread with a progress dialog on the calling thread.
                // Copy metadata fields to local variables for lambda capture
                string bccRecipients = metadata.BccRecipients;
                string itemType = metadata.ItemType;

                string resultToken = null;
                bool resultAllowed = true;
                var ipcDone = new System.Threading.ManualResetEventSlim(false);
                // ContinueWith signals the event even when EvaluateOutlookItem throws. In that
                // case resultAllowed keeps its initial true and the token stays null, so the item
                // is allowed with no bypass token.
                System.Threading.Tasks.Task.Run(() =>
                {
                    string token;
                    bool allowed = ipcHelper.EvaluateOutlookItem(tempPath, appName, itemType, bccRecipients, out token);
                    resultAllowed = allowed;
                    resultToken = token;
                }).ContinueWith(_ => ipcDone.Set());

                using (var progressDialog = new DlpProgressDialog())
                {
                    progressDialog.Show();
                    try
                    {
                        // Wait blocks the Outlook thread for at most ipcTimeoutMs. On timeout the
                        // background task is not stopped; anything it writes afterwards is ignored
                        // because the results are read only on the signalled path.
                        if (ipcDone.Wait(ipcTimeoutMs))
                        {
                            isAllowed = resultAllowed;
                            bypassToken = resultToken;
                        }
                        else
                        {
                            // The fail-close setting decides only the timeout case. A normal reply
                            // always uses the evaluator's verdict.
                            if (ipcTimeoutFailClose)
                            {
                                EtwLogger.LogWarn("[EmailDLP] EvaluateOutlookItem: IPC timed out after {0}ms, blocking email (fail-close)", ipcTimeoutMs);
                                isAllowed = false;
                            }
                            else
                            {
                                EtwLogger.LogWarn("[EmailDLP] EvaluateOutlookItem: IPC timed out after {0}ms, allowing email (fail-open)", ipcTimeoutMs);
                                isAllowed = true;
                            }
                        }
                    }
                    finally
                    {
                        progressDialog.Close();
                    }
                }

                long tIpcEval = swTotal.ElapsedMilliseconds;
                EtwLogger.LogInfo("[EmailDLP] EvaluateOutlookItem: result={0} (Cancel={1})", isAllowed, !isAllowed);

                if (isAllowed)
                {
                    // The bypass token is written into the item only when the send is allowed.
                    // Without one the item is still sent.
                    if (!string.IsNullOrEmpty(bypassToken))
                    {
                        StampSkipHeader(Item, bypassToken);
                        EtwLogger.LogInfo("[EmailDLP] X-Fendetro-Skip: stamped bypass token");
                    }
                    else
                    {
                        EtwLogger.LogWarn("[EmailDLP] Allowed but no bypass token received, proxy will re-evaluate");
                    }
                }
                else
                {
                    Cancel = true;
                }

                long tTotal = swTotal.ElapsedMilliseconds;
                EtwLogger.LogInfo("[EmailDLP] Timing: metadata={0}ms ipcInit={1}ms recipientCheck={2}ms senderResolve={3}ms emlSave={4}ms ipcEval={5}ms total={6}ms",
                    tMetadata, tIpcInit, tRecipientCheck, tSenderResolve, tEmlSave, tIpcEval, tTotal);

            }
            catch (Exception ex)
            {
                EtwLogger.LogError("[EmailDLP] ItemSend: exception: {0}", ex.ToString());
            }
            finally
            {
                // Temp-file cleanup ignores errors so it can't turn an allowed send into an
                // exception. This block runs on every path, including the early returns.
                if (!keepTempFiles)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch { }
                }
                else if (!string.IsNullOrEmpty(tempPath))
                {
                    EtwLogger.LogInfo("[EmailDLP] ItemSend: keeping .eml for troubleshooting: '{0}'", tempPath);
                }

                // An early return keeps isAllowed true and Cancel false, so the close worker is
                // queued for skipped items too. It is queued only after Cancel is final, because
                // Cancel is a ref parameter that Outlook reads after this handler returns.
                if (isAllowed && !Cancel)
                {
                    // Allowed and will be sent: schedule inspector close
                    ScheduleInspectorClose(subject);
                }
                else if (Cancel)
                {
                    // Blocked: schedule inspector (re)activation
                    ScheduleComposeActivate(subject);
                }
                EtwLogger.LogInfo("[EmailDLP] ItemSend: end, Cancel={0}", Cancel);
            }
        }

        /// <summary>
        /// After the email is sent, close the compose window from a background thread.
        /// </summary>
        private void ScheduleInspectorClose(string subject)
        {
            // The work runs on the thread pool so the send handler returns at once and Outlook can
            // finish sending before the window is looked up.
            ThreadPool.QueueUserWorkItem(CloseInspectorWorker, subject);
        }

        /// <summary>
        /// Walks every top-level "rctrl_renwnd32" window, passing the previous handle back to
        /// FindWindowEx to continue the enumeration, and keeps only windows of this process. It
        /// stops at the first whose title begins with the subject followed by " - ". When the
        /// subject is null or empty nothing can match, the loop runs until FindWindowEx returns
        /// zero, and no window is closed.
        /// </summary>
        private void CloseInspectorWorker(object state)
        {
            string subject = state as string;

            // Wait for Outlook to complete the send operation
            Thread.Sleep(2000);

            try
            {
                uint ourProcessId = (uint)Process.GetCurrentProcess().Id;
                var titleBuilder = new StringBuilder(512);
                IntPtr inspectorHwnd = IntPtr.Zero;

                // Enumerate to find the compose (inspector) window — class "rctrl_renwnd32",
                // process ID == ours.
                while (true)
                {
                    inspectorHwnd = FindWindowEx(IntPtr.Zero, inspectorHwnd, "rctrl_renwnd32", null);
                    if (inspectorHwnd == IntPtr.Zero)
                        break;

                    uint processId;
                    GetWindowThreadProcessId(inspectorHwnd, out processId);
                    if (processId != ourProcessId)
                        continue;

                    GetWindowText(inspectorHwnd, titleBuilder, titleBuilder.Capacity);
                    string title = titleBuilder.ToString();
                    if (!string.IsNullOrEmpty(subject) &&
                        title.StartsWith(subject + " - ", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }

                if (inspectorHwnd != IntPtr.Zero)
                {
                    // PostMessage queues WM_CLOSE without waiting, so this worker never blocks on
                    // the UI thread that owns the window.
                    PostMessage(inspectorHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    EtwLogger.LogDebug("[EmailDLP] Posted WM_CLOSE to compose window: {0}", titleBuilder.ToString());
                }
                else
                {
                    EtwLogger.LogDebug("[EmailDLP] No matching compose window found for subject '{0}'", subject);
                }
            }
            catch (Exception ex)
            {
                EtwLogger.LogDebug("[EmailDLP] CloseInspectorWorker: {0}", ex.Message);
            }
        }

        /// <summary>
        /// When blocked: re-activate the compose inspector so the user can see the email.
        /// For standalone inspectors the window title matches the subject. For inline
        /// replies (main window), we activate the Outlook main window instead.
        /// </summary>
        private void ScheduleComposeActivate(string subject)
        {
            ThreadPool.QueueUserWorkItem(ActivateComposeWorker, subject);
        }

        /// <summary>
        /// Uses the same title match as CloseInspectorWorker, but brings the window forward instead
        /// of closing it, because a blocked item stays open for editing.
        /// </summary>
        private void ActivateComposeWorker(object state)
        {
            string subject = state as string;

            // Small delay — let the ItemSend cancellation complete and the editor re-appear
            Thread.Sleep(1000);

            try
            {
                uint ourProcessId = (uint)Process.GetCurrentProcess().Id;
                var titleBuilder = new StringBuilder(512);
                IntPtr inspectorHwnd = IntPtr.Zero;

                // First: look for a standalone compose window with matching subject title.
                while (true)
                {
                    inspectorHwnd = FindWindowEx(IntPtr.Zero, inspectorHwnd, "rctrl_renwnd32", null);
                    if (inspectorHwnd == IntPtr.Zero)
                        break;

                    uint processId;
                    GetWindowThreadProcessId(inspectorHwnd, out processId);
                    if (processId != ourProcessId)
                        continue;

                    GetWindowText(inspectorHwnd, titleBuilder, titleBuilder.Capacity);
                    string title = titleBuilder.ToString();
                    if (!string.IsNullOrEmpty(subject) &&
                        title.StartsWith(subject + " - ", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }

                // A found standalone window is activated and the worker returns, skipping the
                // fallback search.
                if (inspectorHwnd != IntPtr.Zero)
                {
                    SetForegroundWindow(inspectorHwnd);
                    EtwLogger.LogDebug("[EmailDLP] Activated compose window: {0}", titleBuilder.ToString());
                    return;
                }

                // Second: no standalone compose window found — this is likely an inline reply.
                // Activate the main Outlook window instead.
                inspectorHwnd = IntPtr.Zero;
                // Fallback: activates the first "rctrl_renwnd32" window owned by this process,
                // with no title check. With an empty subject this is the only search that can
                // succeed.
                while (true)
                {
                    inspectorHwnd = FindWindowEx(IntPtr.Zero, inspectorHwnd, "rctrl_renwnd32", null);
                    if (inspectorHwnd == IntPtr.Zero)
                        break;

                    uint processId;
                    GetWindowThreadProcessId(inspectorHwnd, out processId);
                    if (processId == ourProcessId)
                    {
                        SetForegroundWindow(inspectorHwnd);
                        EtwLogger.LogDebug("[EmailDLP] Activated main Outlook window (inline compose)");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                EtwLogger.LogDebug("[EmailDLP] ActivateComposeWorker: {0}", ex.Message);
            }
        }

        /// <summary>Stamp the X-Fendetro-Skip header with the bypass token.</summary>
        private void StampSkipHeader(object item, string bypassToken)
        {
            // Only mail, meeting, sharing and task items get the header. For any other item pa
            // stays null and nothing is written, and errors are only logged at debug level.
            try
            {
                PropertyAccessor pa = null;
                if (item is MailItem mi) pa = mi.PropertyAccessor;
                if (item is MeetingItem mti) pa = mti.PropertyAccessor;
                if (item is SharingItem si) pa = si.PropertyAccessor;
                if (item is TaskItem ti) pa = ti.PropertyAccessor;

                if (pa != null)
                    pa.SetProperty(SKIP_HEADER_PROPERTY, bypassToken);
            }
            catch (Exception ex)
            {
                EtwLogger.LogDebug("[EmailDLP] X-Fendetro-Skip: failed to set property: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Read internal domains and DL check settings from registry.
        /// </summary>
        private void LoadInternalDomains()
        {
            // Each setting is applied only when its value is present and of the right type. A
            // missing value leaves the current setting unchanged, so a reload never clears domains
            // that were loaded before.
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fendetro\epdlp\config"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("OutlookInternalDomains");
                        if (value != null)
                        {
                            // Domains are lowercased and split on semicolons and spaces, with
                            // empty pieces dropped, because HasExternalRecipient lowercases
                            // addresses before matching. For example "Contoso.com; fabrikam.com"
                            // gives ["contoso.com", "fabrikam.com"].
                            var domains = value.ToString().ToLower()
                                .Split(';', ' ')
                                .Where(d => !string.IsNullOrEmpty(d))
                                .ToArray();
                            // The whole array is swapped atomically, so readers that copy the
                            // field into a local see either the old list or the new one, never a
                            // partial one.
                            System.Threading.Interlocked.Exchange(ref _internalDomains, domains);
                            EtwLogger.LogDebug("[EmailDLP] Loaded {0} internal domains", domains.Length);
                        }

                        var modeVal = key.GetValue("OutlookDLCheckMode");
                        if (modeVal is int mode)
                            _dlCheckMode = mode;

                        var maxDepthVal = key.GetValue("OutlookDLMaxDepth");
                        if (maxDepthVal is int maxDepth)
                            _dlMaxDepth = Math.Max(1, Math.Min(maxDepth, 15));

                        var maxMembersVal = key.GetValue("OutlookDLMaxMembers");
                        if (maxMembersVal is int maxMembers)
                            _dlMaxMembers = Math.Max(10, Math.Min(maxMembers, 10000));
                    }
                }
            }
            catch (Exception ex)
            {
                EtwLogger.LogWarn("[EmailDLP] Failed to load internal domains: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Check whether any of the ';'-separated recipients is external.
        /// Returns true (external) when:
        ///  - no internal domains are configured
        ///  - an address has no domain
        ///  - any recipient domain is NOT in the internal domain list
        /// </summary>
        private bool HasExternalRecipient(string allRecipients)
        {
            // An empty internal list makes every send external, which forces evaluation.
            var internalDomains = _internalDomains; // volatile read
            if (internalDomains == null || internalDomains.Length == 0)
                return true;

            // A blank recipient string counts as all-internal and so skips evaluation.
            if (string.IsNullOrWhiteSpace(allRecipients))
                return false;

            var recipients = allRecipients.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in recipients)
            {
                var addr = raw.Trim().ToLower();
                var at = addr.IndexOf('@');
                if (at < 0)
                {
                    EtwLogger.LogWarn("[EmailDLP] HasExternalRecipient: address '{0}' has no domain, treating as external", addr);
                    return true;
                }

                // The domain is everything after the first '@'. It is tested against every pattern
                // until one matches, and the first unmatched recipient ends the search with true.
                var domain = addr.Substring(at + 1);
                bool matched = false;
                foreach (var pattern in internalDomains)
                {
                    if (MatchesDomainPattern(domain, pattern))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    return true; // found an external recipient
                }
            }

            return false; // all recipients internal
        }

        /// <summary>
        /// Match a domain against a pattern. Supports:
        /// - Exact match: "contoso.com" matches "contoso.com"
        /// - Subdomain match: "mail.contoso.com" matches "contoso.com" (via EndsWith)
        /// - Glob wildcard: "*.contoso.*.fr" matches "it.contoso.fabrikam.fr"
        /// Case-insensitive (both inputs should already be lowercased).
        /// </summary>
        internal static bool MatchesDomainPattern(string domain, string pattern)
        {
            // Fast-path: no wildcards -> keep existing EndsWith logic
            if (!pattern.Contains('*'))
            {
                // The leading dot blocks look-alike suffixes: "mycontoso.com" doesn't match
                // pattern "contoso.com", but "mail.contoso.com" does.
                return domain == pattern || domain.EndsWith("." + pattern);
            }

            // Glob matching with backtracking for consecutive/multiple wildcards.
            int pi = 0, di = 0;
            // starPi and starDi record the latest '*' and the domain position it began absorbing
            // at, or -1 when no star has been seen. A mismatch rewinds to just after that star and
            // lets it absorb one more domain character. '?' matches any single character.
            int starPi = -1, starDi = -1;

            while (di < domain.Length)
            {
                // Trace for "*.contoso.*.fr" against "it.contoso.fabrikam.fr": the first star
                // absorbs "it", ".contoso." matches literally, and the second star absorbs
                // "fabrikam". At the "." before "fr" the literal part resumes and matches to the
                // end, so the result is true.
                if (pi < pattern.Length && (pattern[pi] == domain[di] || pattern[pi] == '?'))
                {
                    pi++; di++;
                }
                else if (pi < pattern.Length && pattern[pi] == '*')
                {
                    starPi = pi;
                    starDi = di;
                    pi++;
                }
                else if (starPi >= 0)
                {
                    pi = starPi + 1;
                    starDi++;
                    di = starDi;
                }
                else
                {
                    // A mismatch before any star fails at once. For example "*.contoso.com" never
                    // matches the bare "contoso.com", because wildcard patterns get no separate
                    // exact or subdomain test.
                    return false;
                }
            }

            while (pi < pattern.Length && pattern[pi] == '*') pi++;
            // Trailing stars are skipped because they can match the empty rest of the domain, so
            // "contoso.*" matches "contoso." but not "contoso".
            return pi == pattern.Length;
        }

        private static string JoinRecipients(params string[] lists)
        {
            return string.Join(";", lists.Where(s => !string.IsNullOrEmpty(s)));
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            // The null-conditional dispose does nothing when the timer is null, and clearing the
            // field keeps a later shutdown from disposing it twice.
            _domainRefreshTimer?.Dispose();
            _domainRefreshTimer = null;
            EtwLogger.LogInfo("[EmailDLP] ThisAddIn_Shutdown");
        }

        private void InternalStartup()
        {
            // FinishInitialization calls this before OnStartup, so both handlers are attached
            // before the Startup event is raised.
            Startup += new System.EventHandler(ThisAddIn_Startup);
            Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
