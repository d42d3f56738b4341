/*
 * Loads the add-in into OutlookSession with a FakeAgent serving its pipe, then checks how it reads
 * its settings, which sends reach the agent, and what unloading leaves behind. Settings go in
 * through the registry before load, and results are read from private fields, open forms and the
 * agent's request list.
 */
using FendetroOffice;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Security.Tests
{
	/// <summary>The add-in as the stand-in Outlook loads, runs and unloads it.</summary>
	[Collection("outlook")]
	public class AddInTests
	{
		[Fact]
		public void StartupReadsTheSettingsAndHooksItemSend()
		{
			using (var agent = new FakeAgent(_ => "BLOCK"))
			using (var outlook = new OutlookSession(("OutlookInternalDomains", "Corp.Example;;*.Partner.example"),
				       ("OutlookDLCheckMode", 2), ("OutlookDLMaxDepth", 0), ("OutlookDLMaxMembers", 50000)))
			{
				// Empty list entries are dropped and domains are lowercased, while the wildcard
				// entry is kept.
				Assert.Equal(new[] { "corp.example", "*.partner.example" }, (string[])outlook.Field("_internalDomains"));
				// Depth 0 is expected to read as 1 and 50000 members as 10000, while mode 2
				// stands.
				Assert.Equal((2, 1, 10000), ((int)outlook.Field("_dlCheckMode"), (int)outlook.Field("_dlMaxDepth"), (int)outlook.Field("_dlMaxMembers")));

				MailItem mail = outlook.Send(outlook.Item<MailItem>("eve@outside.example"));
				// Waits up to 15 s for the progress dialog to go, so the checks below see the
				// evaluated outcome.
				Assert.True(outlook.Until(() => outlook.Open<DlpProgressDialog>().Length == 0));
				Assert.False(mail.Sent);
				Assert.Single(agent.Requests);
			}
		}

		[Fact]
		public void AnItemToInternalRecipientsOnlyIsSentWithoutEvaluation()
		{
			using (var agent = new FakeAgent(_ => "BLOCK"))
			using (var outlook = new OutlookSession(("OutlookInternalDomains", "corp.example")))
			{
				// mail.corp.example is expected to count as internal under corp.example alone.
				MailItem mail = outlook.Send(outlook.Item<MailItem>("bob@corp.example,ann@mail.corp.example"));
				Assert.True(mail.Sent);
				Assert.Null(OutlookSession.Token(mail));
				Assert.Empty(agent.Requests);
			}
		}

		[Fact]
		public void ShutdownDrainsPendingEvaluationsAndClosesTheirWindows()
		{
			// A null reply is never written, so the evaluation stays pending and its dialog stays
			// open.
			using (var agent = new FakeAgent(_ => null))
			using (var outlook = new OutlookSession())
			{
				MailItem mail = outlook.Send(outlook.Item<MailItem>("eve@outside.example"));
				Assert.Single(outlook.Open<DlpProgressDialog>());
				outlook.Unload();
				Assert.Empty(outlook.Open<DlpProgressDialog>());
				// Drain runs on the UI thread; an empty result means unloading already took every
				// pending state.
				Assert.Empty(outlook.Ui(() => ((VelteTec.MailStateTable)outlook.Field("_mailStates")).Drain()));
				Assert.False(mail.Sent);
			}
		}
	}
}
