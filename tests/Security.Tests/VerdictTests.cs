/*
 * Each test starts a FakeAgent with a verdict function and an OutlookSession, builds and sends
 * items, then polls with Until and asserts on Sent, the stored token, open dialogs or toasts, and
 * the requests the agent received. A gated agent holds its answers until Gate is set, so a test
 * can check the state while items are still waiting. Static settings are applied either through
 * the session constructor or through Configure. The last test calls the domain pattern matcher
 * directly.
 */
using System.IO;
using System.Linq;
using FendetroOffice;
using Microsoft.Office.Interop.Outlook;
using VelteTec;
using Xunit;

namespace Security.Tests
{
	/// <summary>Each outgoing item through ThisAddIn, as the stand-in Outlook raises ItemSend.</summary>
	[Collection("outlook")]
	public class VerdictTests
	{
		/// <summary>Blocks an .eml that mentions "secret", else allows it with a token.</summary>
		private static string Verdict(string[] request) =>
			File.ReadAllText(request[0]).Contains("secret") ? "BLOCK" : "ALLOW tok-" + request[2];

		/// <summary>
		/// Polls, with a limit of 100, until no DlpProgressDialog is open, which the tests treat as
		/// every pending verdict having been applied.
		/// </summary>
		private static bool Resolved(OutlookSession outlook) => outlook.Until(() => outlook.Open<DlpProgressDialog>().Length == 0, 100);

		[Fact]
		public void MailIsHeldUntilTheVerdictThenSentOnceOrKeptUnsent()
		{
			using (var agent = new FakeAgent(Verdict, gated: true))
			using (var outlook = new OutlookSession())
			{
				MailItem allowed = outlook.Send(outlook.Item<MailItem>("eve@outside.example", "hello"));
				// The same item is sent a second time; the two dialogs and the request count of
				// two expect this to start no second evaluation.
				outlook.Send(allowed);
				SharingItem blocked = outlook.Send(outlook.Item<SharingItem>("eve@outside.example", "a secret"));
				// The gate is still closed, so no verdict exists yet and neither item may have
				// gone out.
				Assert.False(allowed.Sent || blocked.Sent);
				Assert.Equal(2, outlook.Open<DlpProgressDialog>().Length);
				Assert.True(outlook.Until(() => agent.Requests.Count == 2));
				// The first element of a request is the path of the exported .eml, which Verdict
				// reads.
				string eml = agent.Requests[0][0];
				Assert.Contains("hello", File.ReadAllText(eml));

				agent.Gate.Set();
				Assert.True(Resolved(outlook));
				Assert.True(outlook.Until(() => allowed.Sent));
				// Verdict builds the token from the third request element, expected here to be
				// "mail".
				Assert.Equal("tok-mail", OutlookSession.Token(allowed));
				// By default the exported .eml is deleted once the verdict is applied.
				Assert.False(File.Exists(eml));
				Assert.False(blocked.Sent);
				Assert.Equal(2, agent.Requests.Count);

				// With OutlookKeepTempFiles set to 1 the export must remain; the gate is already
				// open, so this item resolves at once.
				OutlookSession.Configure(("OutlookKeepTempFiles", 1));
				MailItem kept = outlook.Send(outlook.Item<MailItem>("eve@outside.example"));
				Assert.True(outlook.Until(() => kept.Sent));
				Assert.True(File.Exists(agent.Requests[2][0]));
			}
		}

		[Fact]
		public void AnItemModifiedDuringTheScanIsHeldWithANotice()
		{
			using (var agent = new FakeAgent(Verdict, gated: true))
			using (var outlook = new OutlookSession())
			{
				MailItem mail = outlook.Send(outlook.Item<MailItem>("eve@outside.example"));
				// The edit and Save happen while the gated verdict is still pending, so they land
				// inside the scan window.
				outlook.Ui(() =>
				{
					mail.Body = "changed";
					mail.Save();
					return 0;
				});
				agent.Gate.Set();
				Assert.True(Resolved(outlook));
				Assert.False(mail.Sent);
				// Even with an ALLOW answer, the change leaves the item unsent and raises this
				// toast.
				Assert.Contains(outlook.Open<DlpErrorToast>(), t => t.Controls[0].Text.Contains("changed during analysis"));
			}
		}

		[Fact]
		public void ItemsGoUnscannedWithoutAnAgentOrPastTheAttachmentCaps()
		{
			string file = Path.Combine(Tool.TempDir(), "a.txt");
			File.WriteAllText(file, "a secret");
			using (var outlook = new OutlookSession())
			{
				using (var agent = new FakeAgent(Verdict))
				{
					MailItem many = outlook.Item<MailItem>("eve@outside.example");
					// The loop runs from 0 through MaxAttachmentCount inclusive, so it adds one
					// attachment more than the cap; with a cap of 3 the mail would have 4.
					for (int i = 0; i <= OutlookItemHelper.MaxAttachmentCount; i++)
					{
						many.Attachments.Add(file);
					}

					Assert.True(outlook.Send(many).Sent);
					// Past the cap the item is sent without any request reaching the agent.
					Assert.Empty(agent.Requests);
				}

				// The agent is disposed by now, so even a mail containing "secret" goes out, and
				// it has no token.
				MailItem mail = outlook.Send(outlook.Item<MailItem>("eve@outside.example", "a secret"));
				Assert.True(mail.Sent);
				Assert.Null(OutlookSession.Token(mail));
			}
		}

		[Fact]
		public void AnUnansweredItemIsSentOrHeldAfterTheTimeout()
		{
			// The agent never answers because its function returns null.
			using (var agent = new FakeAgent(_ => null))
			using (var outlook = new OutlookSession(("UserEventTimeout", 10)))
			{
				MailItem failOpen = outlook.Send(outlook.Item<MailItem>("eve@outside.example"));
				// Only the second item is sent with fail-close enabled.
				OutlookSession.Configure(("UserEventTimeout", 10), ("OutlookIpcTimeoutFailClose", 1));
				MailItem failClose = outlook.Send(outlook.Item<MailItem>("eve@outside.example"));

				// 10 s is clamped to 25 s, and the watchdog waits 60 s more.
				Assert.False(outlook.Until(() => failOpen.Sent, 80));
				// The 85 s limit falls in the window from 80 to 100, so the fail-open item is sent
				// in it, without a token.
				Assert.True(outlook.Until(() => failOpen.Sent, 20));
				Assert.Null(OutlookSession.Token(failOpen));
				Assert.True(Resolved(outlook));
				// The fail-close item stays unsent and shows this toast instead.
				Assert.False(failClose.Sent);
				Assert.Contains(outlook.Open<DlpErrorToast>(), t => t.Controls[0].Text.Contains("Error sending email"));
			}
		}

		[Fact]
		public void MeetingAndTaskItemsGetTheirVerdictInsideItemSend()
		{
			// The agent is not gated, so for these item types the test expects the verdict to be
			// applied before Send returns.
			using (var agent = new FakeAgent(Verdict))
			using (var outlook = new OutlookSession())
			{
				Assert.False(outlook.Send(outlook.Item<MeetingItem>("eve@outside.example", "a secret")).Sent);
				TaskItem task = outlook.Send(outlook.Item<TaskItem>("eve@outside.example"));
				Assert.True(task.Sent);
				Assert.Equal("tok-task", OutlookSession.Token(task));
			}
		}

		/// <summary>
		/// Builds a recipient that is an Exchange distribution list with the given entries as its
		/// members.
		/// </summary>
		private static Recipient List(string address, params AddressEntry[] members) =>
			new Recipient(new AddressEntry
			{
				Address = address, AddressEntryUserType = OlAddressEntryUserType.olExchangeDistributionListAddressEntry,
				Members = new AddressEntries(members),
			});

		private static AddressEntry Member(string address) => new AddressEntry { Address = address };

		/// <summary>Whether the agent saw the item: an evaluated item carries its token.</summary>
		private static bool Evaluated(OutlookSession outlook, string to, Recipient list = null)
		{
			MailItem mail = outlook.Item<MailItem>(to);
			if (list != null)
			{
				mail.Recipients.Add(list);
			}

			outlook.Send(mail);
			Assert.True(outlook.Until(() => mail.Sent));
			// Only items the agent allowed carry a token, so a null token means the evaluation was
			// skipped.
			return OutlookSession.Token(mail) != null;
		}

		[Fact]
		public void OnlyItemsToInternalRecipientsSkipTheEvaluation()
		{
			using (var agent = new FakeAgent(Verdict))
			{
				using (var outlook = new OutlookSession(("OutlookInternalDomains", "corp.example;*.partner.example;*.team?.example")))
				{
					// Each address matches in a different way: exactly, as a subdomain, through
					// "*." and through "?" standing for one character.
					Assert.False(Evaluated(outlook, "a@corp.example,b@mail.corp.example,c@x.partner.example,d@x.team1.example"));
					// badcorp.example is not a subdomain of corp.example, so one outside recipient
					// makes the whole item evaluated.
					Assert.True(Evaluated(outlook, "a@corp.example,b@badcorp.example"));
					// "*.partner.example" needs at least one label in front of it.
					Assert.True(Evaluated(outlook, "a@partner.example"));
					// "?" matches exactly one character, so team12 is outside.
					Assert.True(Evaluated(outlook, "d@x.team12.example"));
					// An address with no domain is not internal.
					Assert.True(Evaluated(outlook, "bob"));
					// Mode 0: the list's own domain decides.
					Assert.False(Evaluated(outlook, "a@corp.example", List("team@corp.example", Member("x@outside.example"))));
					Assert.True(Evaluated(outlook, "a@corp.example", List("team@outside.example")));
				}

				using (var outlook = new OutlookSession(("OutlookInternalDomains", "corp.example"), ("OutlookDLCheckMode", 1)))
				{
					// In mode 1 a list with an internal domain still leads to evaluation.
					Assert.True(Evaluated(outlook, "a@corp.example", List("team@corp.example")));
				}

				using (var outlook = new OutlookSession(("OutlookInternalDomains", "corp.example"), ("OutlookDLCheckMode", 2),
					       ("OutlookDLMaxDepth", 2), ("OutlookDLMaxMembers", 10)))
				{
					AddressEntry[] ten = Enumerable.Range(0, 10).Select(i => Member($"m{i}@corp.example")).ToArray();
					AddressEntry nested = List("inner@corp.example", Member("n@corp.example")).AddressEntry;
					// Mode 2 expands the members: a nested list within depth 2 whose members are
					// all internal counts as internal.
					Assert.False(Evaluated(outlook, "a@corp.example", List("team@corp.example", nested, Member("b@corp.example"))));
					Assert.True(Evaluated(outlook, "a@corp.example", List("team@corp.example", Member("x@outside.example"))));
					// Ten members plus the nested list come to 11 entries, one over the limit of
					// 10, so the item is evaluated.
					Assert.True(Evaluated(outlook, "a@corp.example", List("team@corp.example", ten.Concat(new[] { nested }).ToArray())));
					// The lists team, l1 and l2 go three levels deep, past OutlookDLMaxDepth 2.
					Assert.True(Evaluated(outlook, "a@corp.example",
						List("team@corp.example", List("l1@corp.example", List("l2@corp.example", Member("n@corp.example")).AddressEntry).AddressEntry)));
				}

				using (var outlook = new OutlookSession())
				{
					// With no internal domains configured, every item is evaluated.
					Assert.True(Evaluated(outlook, "a@corp.example"));
				}
			}
		}

		[Fact]
		public void DomainPatternsMatchExactlyBySubdomainAndByWildcard()
		{
			Assert.True(ThisAddIn.MatchesDomainPattern("corp.com", "corp.com"));
			Assert.True(ThisAddIn.MatchesDomainPattern("mail.corp.com", "corp.com"));
			Assert.False(ThisAddIn.MatchesDomainPattern("badcorp.com", "corp.com"));
			Assert.True(ThisAddIn.MatchesDomainPattern("a.b.corp.com", "*.corp.com"));
			// "*.corp.com" needs a subdomain, so the bare domain does not match.
			Assert.False(ThisAddIn.MatchesDomainPattern("corp.com", "*.corp.com"));
			Assert.True(ThisAddIn.MatchesDomainPattern("it.contoso.fabrikam.fr", "*.contoso.*.fr"));
			Assert.True(ThisAddIn.MatchesDomainPattern("eu1.corp.com", "eu?.corp*"));
			Assert.False(ThisAddIn.MatchesDomainPattern("eu12.corp.com", "eu?.corp*"));
			// "*" may match nothing, so the trailing "**" still matches corp.com.
			Assert.True(ThisAddIn.MatchesDomainPattern("corp.com", "corp.com**"));
		}
	}
}
