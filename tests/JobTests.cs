/*
 * End-to-end tests of the import. Each test delivers mail to a new account, runs the program once
 * through Program.RunOnce and then reads what the in-memory server stored in its Data. That data
 * is shared and grows across tests, so records are picked out by subject or sender and checked
 * with Assert.Single. Two tests run the import twice, to check that a reply carrying an artifact
 * token is added to the existing incident or ticket instead of opening a new one.
 */
using Branonor.KronoDesk.Service.Common.Email;
using Branonor.KronoDesk.Service.Common.Settings.Enumerations;
using Branonor.KronoDesk.Service.Email.Service;
using MimeKit;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Both imports, run as the program runs them, from Dovecot into the stand-in applications.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Console.Out is process-wide, so the log also holds whatever the server's listener thread
		/// prints during the run. The finally block restores the console even when RunOnce throws.
		/// </summary>
		static string runLogged(Branonor.KronoDesk.Service.Common.SettingsStorage_300 settings)
		{
			var log = new StringWriter();
			var console = Console.Out;
			Console.SetOut(log);
			try
			{
				Program.RunOnce(settings);
			}
			finally
			{
				Console.SetOut(console);
			}
			return log.ToString();
		}

		[Fact]
		public void SpiraMailBecomesAnIncidentAndItsReplyAComment()
		{
			var account = Host.Account(EmailServerTypeEnum.IMAP);
			// Saving the raw email adds the whole message as a third document on the incident,
			// named after the subject plus .eml.
			account.SaveRawEmailAsAttachment = true;
			var settings = Host.Settings(ApplicationTypeEnum.Spira, account);
			var message = Host.Mail("Fred Bloggs <fred.bloggs@example.test>", "Printer on fire", "");
			// The HTML shows the inline image by content id. The import has to upload the image
			// and rewrite the src to the uploaded document's address, as checked below.
			var body = new BodyBuilder() { HtmlBody = "<p>It burns.</p><img src=\"cid:flames@example.test\">" };
			body.LinkedResources.Add("flames.png", new byte[] { 1, 2, 3 }).ContentId = "flames@example.test";
			body.Attachments.Add("log.txt", Encoding.UTF8.GetBytes("Smoke detected."));
			message.Body = body.ToMessageBody();
			Host.Deliver(account, message);

			Program.RunOnce(settings);

			var spira = Host.Server.Data["spira"];
			var incident = Assert.Single(spira["artifacts"], a => (string)a["Name"] == "Printer on fire");
			int id = (int)incident["IncidentId"];
			Assert.Equal(1, (int)incident["ProjectId"]);
			Assert.Equal(2, (int)incident["OpenerId"]);
			// Documents are tied to this incident through the id and type of their first attached
			// artifact.
			var documents = spira["documents"].Where(d => (int)d["AttachedArtifacts"][0]["ArtifactId"] == id && (int)d["AttachedArtifacts"][0]["ArtifactTypeId"] == 3).ToList();
			// The expected order is the attachment, then the inline image, then the raw mail, so
			// documents[1] below is the image.
			Assert.Equal(new[] { "log.txt", "flames.png", "Printer on fire.eml" }, documents.Select(d => (string)d["FilenameOrUrl"]));
			Assert.Contains($"src=\"http://127.0.0.1:18480/spira/1/Attachment/{documents[1]["AttachmentId"]}.aspx\"", (string)incident["Description"]);

			// The [IN:id] token in the subject makes this reply a comment on that incident. The
			// last assertion confirms that no second incident was made.
			Host.Deliver(account, Host.Mail("Fred Bloggs <fred.bloggs@example.test>", $"RE: Printer on fire [IN:{id}]", "The fire is out."));
			Program.RunOnce(settings);

			var comment = Assert.Single(spira["comments"], c => (string)c["ArtifactType"] == "Incident" && (int)c["ArtifactId"] == id);
			Assert.Equal("The fire is out.", (string)comment["Text"]);
			Assert.Equal(2, (int)comment["UserId"]);
			Assert.Single(spira["artifacts"], a => (string)a["Name"] == "Printer on fire");
		}

		[Fact]
		public void KronoMailBecomesATicketAndItsRepliesNotes()
		{
			var account = Host.Account(EmailServerTypeEnum.POP3);
			// With RemoveFromServer set, imported mail must be deleted from the POP3 mailbox,
			// which the end of the test checks.
			account.RemoveFromServer = true;
			var settings = Host.Settings(ApplicationTypeEnum.KronoDesk, account);
			Host.Deliver(account, Host.Mail("Jane Doe <jane.doe@example.test>", "Scanner jams", "The paper gets stuck."));

			Program.RunOnce(settings);

			var krono = Host.Server.Data["krono"];
			// After the run, exactly one user with the sender's address must exist, with its first
			// and last name taken from the display name.
			var user = Assert.Single(krono["users"], u => (string)u["EmailAddress"] == "jane.doe@example.test");
			Assert.Equal(("Jane", "Doe"), ((string)user["FirstName"], (string)user["LastName"]));
			var ticket = Assert.Single(krono["tickets"], t => (string)t["Name"] == "Scanner jams");
			long id = (long)ticket["TicketId"];
			Assert.Equal((long)user["UserId"], (long)ticket["OpenerId"]);
			Assert.Equal(1, (int)ticket["ProductId"]);

			// Only the text above the separator line may reach the note. The second mail comes
			// from an address other than the opener's, so it must become a note marked as received
			// from a third party and naming the sender.
			Host.Deliver(account, Host.Mail("Jane Doe <jane.doe@example.test>", $"RE: Scanner jams [TK:{id}]", "Thanks, it works.\n-- Reply above this line --\nThe paper gets stuck."));
			Host.Deliver(account, Host.Mail("Joe Smith <joe.smith@example.test>", $"RE: Scanner jams [TK:{id}]", "Mine jams too."));
			Program.RunOnce(settings);

			// Notes are filtered by ticket id because other tests add notes to the same list. The
			// assertions expect them in order of delivery.
			var notes = krono["notes"].Where(n => (long)n["TicketId"] == id).ToList();
			Assert.Equal(2, notes.Count);
			Assert.Equal("Thanks, it works.", (string)notes[0]["Text"]);
			Assert.Equal((long)user["UserId"], (long)notes[0]["AuthorId"]);
			Assert.Contains("recieved from a third party", (string)notes[1]["Text"]);
			Assert.Contains("joe.smith@example.test", (string)notes[1]["Text"]);
			Assert.Single(krono["tickets"], t => ((string)t["Name"]).Contains("Scanner jams"));
			// A new POP3 session with no seen ids must find nothing left on the server.
			var mailbox = new POP3Client(account);
			Assert.Empty(mailbox.GetNewMessages(new List<string>()));
			mailbox.Disconnect();
		}

		[Fact]
		public void SpiraMailFromAnUnknownSenderIsNotImported()
		{
			var account = Host.Account(EmailServerTypeEnum.IMAP);
			Host.Deliver(account, Host.Mail("Stranger <stranger@example.test>", "Please add me", "Hello."));

			string log = runLogged(Host.Settings(ApplicationTypeEnum.Spira, account));

			// The run must log that the sender has no accessible account and must create no
			// incident.
			Assert.Contains("did not have an accessible account in Spira", log);
			Assert.DoesNotContain(Host.Server.Data["spira"]["artifacts"], a => (string)a["Name"] == "Please add me");
		}

		[Fact]
		public void ASpiraMailThatFailsToImportIsLogged()
		{
			var account = Host.Account(EmailServerTypeEnum.IMAP);
			// A null ProductId makes the import of this one message fail; the test checks only
			// that the failure is logged as an error.
			account.ProductId = null;
			Host.Deliver(account, Host.Mail("Fred Bloggs <fred.bloggs@example.test>", "No product to file it in", "Hello."));

			string log = runLogged(Host.Settings(ApplicationTypeEnum.Spira, account));

			Assert.Contains("ERROR While importing message '1'.", log);
		}

		[Fact]
		public void ARefusedSpiraLoginAbortsTheRun()
		{
			var account = Host.Account(EmailServerTypeEnum.IMAP);
			Host.Deliver(account, Host.Mail("Fred Bloggs <fred.bloggs@example.test>", "Never imported", "Hello."));

			// With the wrong password the server answers 401, and the run must stop at fetching
			// users before any mail is imported.
			string log = runLogged(Host.Settings(ApplicationTypeEnum.Spira, account, "wrong-password"));

			Assert.Contains("ERROR Could not retrieve users in Spira system", log);
			Assert.DoesNotContain(Host.Server.Data["spira"]["artifacts"], a => (string)a["Name"] == "Never imported");
		}
	}
}
