/*
 * Reads outgoing Outlook items through late-bound dynamic calls. It classifies the item, collects
 * recipient SMTP addresses by recipient type into ItemMetadata, and checks distribution-list
 * recipients against internal domain patterns, either by the list's own domain or by expanding
 * members. It also writes the item and its attachments as a multipart MIME file, with headers
 * taken from an ItemMetadata like the one TryExtractMetadata builds. TrySaveItem and the
 * modification-time helpers let a caller record a baseline and later tell whether the item was
 * saved again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace FendetroOffice
{
    /// <summary>Reads outgoing Outlook items: type, recipients, distribution lists, and the .eml to scan.</summary>
    public static class OutlookItemHelper
    {
        /// <summary>Past either cap an item is not saved for scanning.</summary>
        public const int MaxAttachmentCount = 100;
        /// <summary>
        /// 100 MiB, i.e. 104,857,600 bytes, compared with the sum of all attachments' reported
        /// sizes.
        /// </summary>
        public const long MaxAttachmentBytes = 100L * 1024 * 1024;

        /// <summary>
        /// MAPI PR_SMTP_ADDRESS (tag 0x39FE, string type 001E), read through PropertyAccessor so
        /// that an entry yields an SMTP address rather than only its plain Address.
        /// </summary>
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>"mail", "sharing", "meeting" or "task"; null for other items.</summary>
        public static string TryGetItemTypeName(object item)
        {
            // The first matching type wins, so the order decides the name only if an object
            // matches more than one.
            if (item is Outlook.MailItem) return "mail";
            if (item is Outlook.SharingItem) return "sharing";
            if (item is Outlook.MeetingItem) return "meeting";
            if (item is Outlook.TaskItem) return "task";
            return null;
        }

        /// <summary>False for items of other types.</summary>
        public static bool TryExtractMetadata(object item, out ItemMetadata metadata)
        {
            metadata = null;
            string itemType = TryGetItemTypeName(item);
            if (itemType == null) return false;

            dynamic outlookItem = item;
            // Keyed by the raw int recipient type (olTo 1, olCC 2, olBCC 3). Other types are
            // collected but never joined.
            var byType = new Dictionary<int, List<string>>();
            foreach (Outlook.Recipient recipient in Recipients(item))
            {
                string address = SmtpAddress(recipient.PropertyAccessor, recipient.Address);
                // Recipients with neither an SMTP property nor an address are dropped, not written
                // as empty entries.
                if (string.IsNullOrEmpty(address)) continue;
                if (!byType.TryGetValue(recipient.Type, out List<string> list)) byType[recipient.Type] = list = new List<string>();
                list.Add(address);
            }
            string Join(Outlook.OlMailRecipientType type) =>
                byType.TryGetValue((int)type, out List<string> list) ? string.Join(";", list) : string.Empty;

            // SenderAddress stays null here, so SaveItemAsEml writes no From header unless a
            // caller fills it.
            metadata = new ItemMetadata
            {
                ItemType = itemType,
                Subject = (string)outlookItem.Subject,
                ToRecipients = Join(Outlook.OlMailRecipientType.olTo),
                CcRecipients = Join(Outlook.OlMailRecipientType.olCC),
                BccRecipients = Join(Outlook.OlMailRecipientType.olBCC),
            };
            return true;
        }

        public static bool HasDistributionListRecipient(object item)
        {
            return Recipients(item).Any(r => IsDistributionList(r.AddressEntry));
        }

        /// <summary>
        /// Mode 0: a list is external unless the domain of its own address, or of the address in its
        /// display text, is internal. Members are not expanded.
        /// </summary>
        public static bool HasExternalDLDomain(object item, string[] internalDomains)
        {
            foreach (Outlook.Recipient recipient in Recipients(item).Where(r => IsDistributionList(r.AddressEntry)))
            {
                // Falls back to the display text when the list's address has no '@'. A list with
                // no domain in either counts as external, because IsInternal rejects null.
                string domain = DomainOf(recipient.Address) ?? DomainOf(recipient.Name);
                if (!IsInternal(domain, internalDomains)) return true;
            }
            return false;
        }

        /// <summary>
        /// Mode 2: expands each list's members, nested lists down to maxDepth levels, up to maxMembers
        /// members in all; a member outside the internal domains, or a cap reached, counts as external.
        /// </summary>
        public static bool HasExternalDLMember(object item, string[] internalDomains, int maxDepth, int maxMembers)
        {
            int seen = 0;
            // seen is shared across all lists of the item, so maxMembers caps the total expansion,
            // not each list. Any stops at the first external list.
            return Recipients(item).Any(r => IsDistributionList(r.AddressEntry)
                && HasExternalMember(r.AddressEntry, internalDomains, 1, maxDepth, maxMembers, ref seen));
        }

        private static bool HasExternalMember(Outlook.AddressEntry list, string[] internalDomains, int depth, int maxDepth,
            int maxMembers, ref int seen)
        {
            // A list whose members can't be read is treated as external.
            if (list.Members == null) return true;
            foreach (Outlook.AddressEntry member in list.Members)
            {
                // Counting comes before the check, so with maxMembers 1000 the 1001st member
                // across all lists reports external. Nested lists count too.
                if (++seen > maxMembers) return true;
                if (IsDistributionList(member))
                {
                    // Top-level lists are depth 1, so with maxDepth 5 a list found at depth 5 is
                    // reported external without being opened.
                    if (depth >= maxDepth || HasExternalMember(member, internalDomains, depth + 1, maxDepth, maxMembers, ref seen))
                        return true;
                }
                else if (!IsInternal(DomainOf(SmtpAddress(member.PropertyAccessor, member.Address)), internalDomains))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the item as a MIME message: headers, the body, and each attachment. Returns false,
        /// writing nothing, when the attachments exceed the caps.
        /// </summary>
        public static bool SaveItemAsEml(object item, string path, ItemMetadata metadata)
        {
            dynamic outlookItem = item;
            // Materialized once, so the caps and the loop see the same attachments.
            List<Outlook.Attachment> attachments = ((IEnumerable)outlookItem.Attachments).Cast<Outlook.Attachment>().ToList();
            // Sizes are summed as long. Exceeding either cap returns before any file is written.
            if (attachments.Count > MaxAttachmentCount || attachments.Sum(a => (long)a.Size) > MaxAttachmentBytes)
                return false;

            // A fresh GUID keeps the boundary from matching body text or base64 data in practice.
            string boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
            StringBuilder eml = new StringBuilder();
            void Header(string name, string value)
            {
                // An empty value drops the whole header, so an item with no Cc or no subject gets
                // no such line.
                if (!string.IsNullOrEmpty(value)) eml.Append(name).Append(": ").Append(value).Append("\r\n");
            }
            Header("From", metadata.SenderAddress);
            // Semicolon-joined metadata addresses become comma-separated header lists.
            Header("To", metadata.ToRecipients?.Replace(";", ", "));
            Header("Cc", metadata.CcRecipients?.Replace(";", ", "));
            Header("Subject", EncodeWord(metadata.Subject));
            // Date in RFC 5322 form with the local offset, where "+02:00" becomes "+0200".
            Header("Date", DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture)
                + DateTime.Now.ToString("zzz").Replace(":", ""));
            Header("MIME-Version", "1.0");
            Header("Content-Type", "multipart/mixed; boundary=\"" + boundary + "\"");
            // The leading CRLF is the blank line that ends the headers. The body is always the
            // first part, sent as 8-bit UTF-8 text.
            eml.Append("\r\n--").Append(boundary).Append("\r\n")
                .Append("Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n")
                .Append((string)outlookItem.Body).Append("\r\n");

            // One temp file is overwritten by each SaveAsFile and deleted in finally, even when a
            // save or read throws.
            string scratch = Path.GetTempFileName();
            try
            {
                foreach (Outlook.Attachment attachment in attachments)
                {
                    attachment.SaveAsFile(scratch);
                    // The same encoded name is used for both the Content-Type name and the
                    // Content-Disposition filename.
                    string name = EncodeWord(attachment.FileName);
                    eml.Append("--").Append(boundary).Append("\r\n")
                        .Append("Content-Type: application/octet-stream; name=\"").Append(name).Append("\"\r\n")
                        .Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n")
                        .Append("Content-Transfer-Encoding: base64\r\n\r\n")
                        .Append(Convert.ToBase64String(File.ReadAllBytes(scratch), Base64FormattingOptions.InsertLineBreaks))
                        .Append("\r\n");
                }
            }
            finally
            {
                File.Delete(scratch);
            }
            // The closing delimiter, with trailing "--", ends the multipart body.
            eml.Append("--").Append(boundary).Append("--\r\n");
            // UTF-8 without a BOM, so the file starts directly with the first header.
            File.WriteAllText(path, eml.ToString(), new UTF8Encoding(false));
            return true;
        }

        public static bool TrySaveItem(object item)
        {
            try
            {
                ((dynamic)item).Save();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from Save is logged at debug level and reported as false, not
                // rethrown.
                EtwLogger.LogDebug("[EmailDLP] TrySaveItem failed: {0}", ex.Message);
                return false;
            }
        }

        public static DateTime GetModificationTime(object item)
        {
            return (DateTime)((dynamic)item).LastModificationTime;
        }

        /// <summary>True when the item was saved again after the baseline.</summary>
        public static bool IsItemModified(object item, DateTime baseline)
        {
            // Strictly later: a current time equal to the baseline reads as unmodified.
            return GetModificationTime(item) > baseline;
        }

        private static IEnumerable<Outlook.Recipient> Recipients(object item)
        {
            // Late-bound so the Recipients collection of each supported item type works without a
            // shared interface.
            return ((IEnumerable)((dynamic)item).Recipients).Cast<Outlook.Recipient>();
        }

        private static bool IsDistributionList(Outlook.AddressEntry entry)
        {
            // Only Exchange and Outlook distribution-list entry types count. A null entry is never
            // a list.
            return entry != null
                && (entry.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry
                    || entry.AddressEntryUserType == Outlook.OlAddressEntryUserType.olOutlookDistributionListAddressEntry);
        }

        /// <summary>The SMTP address property, else the plain address.</summary>
        private static string SmtpAddress(Outlook.PropertyAccessor accessor, string address)
        {
            try
            {
                // A missing property throws, hence the catch. An empty value also falls back to
                // the plain address.
                if (accessor?.GetProperty(PR_SMTP_ADDRESS) is string smtp && smtp.Length > 0) return smtp;
            }
            catch (Exception)
            {
                // No SMTP property: the plain address is used.
            }
            return address;
        }

        /// <summary>The lower-cased domain after the last '@' ("Team &lt;team@corp.com&gt;" gives corp.com), or null.</summary>
        private static string DomainOf(string text)
        {
            int at = text?.LastIndexOf('@') ?? -1;
            if (at < 0) return null;
            // Trailing brackets and whitespace are cut, so " Corp.com> " gives "corp.com".
            string domain = text.Substring(at + 1).Trim().TrimEnd('>', ')', ']').Trim().ToLowerInvariant();
            return domain.Length > 0 ? domain : null;
        }

        private static bool IsInternal(string domain, string[] internalDomains)
        {
            // A null domain is never internal. Otherwise each configured entry is tried as a
            // pattern through ThisAddIn.MatchesDomainPattern.
            return domain != null && internalDomains.Any(d => VelteTec.ThisAddIn.MatchesDomainPattern(domain, d));
        }

        /// <summary>An RFC 2047 encoded word for non-ASCII header text.</summary>
        private static string EncodeWord(string text)
        {
            // Printable ASCII (0x20 to 0x7E) passes unchanged. "Café" becomes
            // "=?utf-8?B?Q2Fmw6k=?=", a single base64 word however long the text.
            if (string.IsNullOrEmpty(text) || text.All(c => c >= 0x20 && c < 0x7F)) return text;
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "?=";
        }
    }
}
