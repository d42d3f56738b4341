using System;
using System.Runtime.InteropServices;
using System.Threading;
using FendetroOffice;

namespace VelteTec
{
    public partial class ThisAddIn
    {
        /// <summary>The X-Fendetro-Skip internet header (PS_INTERNET_HEADERS named property).</summary>
        private const string SKIP_HEADER_PROPERTY =
            "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-Fendetro-Skip";

        /// <summary>The item's evaluation id (PS_PUBLIC_STRINGS named property).</summary>
        private const string EVAL_ID_PROPERTY =
            "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/VelteTecEvalId";

        /// <summary>How often the internal domains and DL settings are read again.</summary>
        private static readonly TimeSpan DomainRefreshPeriod = TimeSpan.FromMinutes(5);

        private readonly MailStateTable _mailStates = new MailStateTable();
        private SynchronizationContext _staContext;
        private string[] _internalDomains;
        private int _dlCheckMode;
        private int _dlMaxDepth = 5;
        private int _dlMaxMembers = 1000;
        private Timer _domainRefreshTimer;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Verdicts are applied on this (the UI) thread.
            _staContext = SynchronizationContext.Current;
            LoadInternalDomains();
            _domainRefreshTimer = new Timer(_ => LoadInternalDomains(), null, DomainRefreshPeriod, DomainRefreshPeriod);
            Application.ItemSend += Application_ItemSend;
            EtwLogger.LogInfo("[EmailDLP] ThisAddIn_Startup");
        }

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
