using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FendetroOffice;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using VelteTec;
using Application = Microsoft.Office.Interop.Outlook.Application;

/// <summary>
/// Does Outlook's part: loads the add-in on a WinForms message loop, sends the items given on the
/// command line, waits until the add-in has resolved each, prints what became of it, and unloads.
///   veltetec-example mail to=a@x.com,b@y.com cc=.. bcc=.. subject=.. body=.. attach=FILE [-- meeting ...]
/// Item types: mail, sharing, meeting, task.
/// </summary>
internal static class Program
{
    /// <summary>
    /// This is a named MAPI property read back from each sent item. Reading it throws COMException
    /// when the item lacks it.
    /// </summary>
    private const string SkipHeader = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-Fendetro-Skip";

    private static ItemBase CreateItem(Application app, string[] spec)
    {
        ItemBase item;
        switch (spec[0])
        {
            case "mail": item = new MailItem(app); break;
            case "sharing": item = new SharingItem(app); break;
            case "meeting": item = new MeetingItem(app); break;
            case "task": item = new TaskItem(app); break;
            default: throw new ArgumentException("unknown item type " + spec[0]);
        }
        foreach (string field in spec.Skip(1))
        {
            int eq = field.IndexOf('=');
            // The field is split at the first '=', so a value may contain '='. A field without '='
            // gets an empty value.
            string key = eq < 0 ? field : field.Substring(0, eq), value = eq < 0 ? "" : field.Substring(eq + 1);
            switch (key)
            {
                case "to": case "cc": case "bcc":
                    var type = key == "to" ? OlMailRecipientType.olTo : key == "cc" ? OlMailRecipientType.olCC : OlMailRecipientType.olBCC;
                    // Empty entries are dropped, so "to=a,,b" adds two recipients.
                    foreach (string address in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        item.Recipients.Add(new Recipient(new AddressEntry { Address = address }, type));
                    break;
                case "subject": item.Subject = value; break;
                case "body": item.Body = value; break;
                case "attach": item.Attachments.Add(value); break;
                default: throw new ArgumentException("unknown field " + key);
            }
        }
        return item;
    }

    private static string Outcome(ItemBase item)
    {
        if (!item.Sent) return "held (not sent)";
        try
        {
            return "sent, X-Fendetro-Skip=" + item.PropertyAccessor.GetProperty(SkipHeader);
        }
        catch (COMException)
        {
            return "sent, without X-Fendetro-Skip";
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        List<string[]> specs = new List<string[]>();
        foreach (string arg in args)
        {
            // The first argument opens a spec, and each "--" opens another. "--" itself is never
            // stored, so spec[0] is the item type.
            if (arg == "--" || specs.Count == 0) specs.Add(new string[0]);
            if (arg != "--") specs[specs.Count - 1] = specs[specs.Count - 1].Concat(new[] { arg }).ToArray();
        }
        if (specs.Count == 0)
        {
            Console.Error.WriteLine("usage: veltetec-example mail to=a@x.com subject=.. body=.. [attach=FILE] [-- meeting ...]");
            return 2;
        }

        // This is set before the add-in loads, so work the add-in posts runs on the loop that
        // Application.Run pumps below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Application outlook = new Application();
        // The sender address is the current user name at localhost.
        outlook.Session.CurrentUser = new Recipient(new AddressEntry { Address = Environment.UserName + "@localhost" });
        ThisAddIn addIn = OutlookHost.Load(outlook, (factory, services) => new ThisAddIn(factory, services));
        List<ItemBase> items = specs.Select(spec => CreateItem(outlook, spec)).ToList();
        foreach (ItemBase item in items)
        {
            item.Send();
        }

        // An item under evaluation has its progress window open until the add-in resolves it.
        System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 200 };
        poll.Tick += (sender, e) =>
        {
            // The WinForms timer ticks on this thread. Results are printed only once no progress
            // window is open.
            if (System.Windows.Forms.Application.OpenForms.OfType<DlpProgressDialog>().Any()) return;
            poll.Stop();
            for (int i = 0; i < items.Count; i++)
                Console.WriteLine($"{specs[i][0]} '{items[i].Subject}': {Outcome(items[i])}");
            // The add-in is unloaded while the message loop still runs. ExitThread then makes Run
            // return.
            OutlookHost.Unload(addIn);
            System.Windows.Forms.Application.ExitThread();
        };
        poll.Start();
        System.Windows.Forms.Application.Run();
        return 0;
    }
}
