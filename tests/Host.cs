/*
 * Shared test fixture. Its static constructor starts the in-memory server on port 18480 once, on
 * first use of the class, and points the program's data folder into a new temporary folder. The
 * other methods build what a test needs, from an account, to a message delivered into it, to the
 * settings that name it. All of them point at that one port. The server's data and mailbox are
 * shared by all tests, which the assembly attribute runs one at a time, so each test finds its own
 * records by subject or address.
 */
using Branonor.KronoDesk.Service.Common;
using Branonor.KronoDesk.Service.Common.Settings.Enumerations;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using StandIn;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The stand-in applications and Exchange, started once for all tests; mail accounts of their own on the Dovecot that .ci/run starts.
	/// </summary>
	static class Host
	{
		/// <summary>
		/// A new folder name on each run, so files from earlier runs are never seen. The server's
		/// mailbox and the program's data folder both live under it.
		/// </summary>
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "emailimport-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The port must match the URLs in Account and Settings, and the mailbox folder must match
		/// where Deliver writes EWS mail. data.json is read relative to the working directory.
		/// </summary>
		public static readonly StandInServer Server = new StandInServer(18480, "data.json", Path.Combine(Folder, "ews"));
		static readonly Random mRandom = new Random();

		static Host()
		{
			Server.Start();
			FileUtils.DataFolder = Path.Combine(Folder, "data");
		}

		/// <summary>
		/// A new, empty mail account on Dovecot, or in the Exchange stand-in's mailbox.
		/// </summary>
		public static EmailServerAccountDetails Account(EmailServerTypeEnum type)
		{
			// EWS accounts all share the server's one mailbox and its fixed login. IMAP and POP3
			// accounts get a new user name on each call, so tests do not see each other's mail.
			// Random.Next excludes its upper bound, so AccountID runs from 1 to int.MaxValue - 1.
			bool ews = type == EmailServerTypeEnum.EWS;
			return new EmailServerAccountDetails()
			{
				AccountID = mRandom.Next(1, int.MaxValue),
				AccountEmail = "import@example.test",
				ServerType = type,
				ServerName = ews ? "http://127.0.0.1:18480/ews" : "127.0.0.1",
				ServerPort = type == EmailServerTypeEnum.POP3 ? 10110 : 10143,
				UserLogin = ews ? "exchange@example.test" : "user" + Guid.NewGuid().ToString("N"),
				UserPassword = ews ? "ews-secret" : "secret",
				ProductId = 1
			};
		}

		public static void Deliver(EmailServerAccountDetails account, MimeMessage message)
		{
			if (account.ServerType == EmailServerTypeEnum.EWS)
			{
				Directory.CreateDirectory(Path.Combine(Folder, "ews"));
				message.WriteTo(Path.Combine(Folder, "ews", Guid.NewGuid() + ".eml"));
				return;
			}
			// POP3 accounts are filled over IMAP too, with the same fixed password that Account
			// gives them.
			using (var imap = new ImapClient())
			{
				imap.Connect("127.0.0.1", 10143, MailKit.Security.SecureSocketOptions.None);
				imap.Authenticate(account.UserLogin, "secret");
				imap.Inbox.Append(message);
				imap.Disconnect(true);
			}
		}

		public static MimeMessage Mail(string from, string subject, string text)
		{
			var message = new MimeMessage();
			message.From.Add(MailboxAddress.Parse(from));
			message.To.Add(MailboxAddress.Parse("import@example.test"));
			message.Subject = subject;
			message.Body = new TextPart("plain") { Text = text };
			return message;
		}

		/// <summary>
		/// A null password gives the one that matches the server's data for that application; tests
		/// pass another to make the login fail.
		/// </summary>
		public static SettingsStorage_300 Settings(ApplicationTypeEnum type, EmailServerAccountDetails account, string password = null)
		{
			var settings = new SettingsStorage_300();
			settings.Applications.Add(new WebApplicationDetails()
			{
				ApplicationType = type,
				ServerAppUrl = type == ApplicationTypeEnum.Spira ? "http://127.0.0.1:18480/spira" : "http://127.0.0.1:18480/krono",
				UserLogin = "administrator",
				UserPassword = password ?? (type == ApplicationTypeEnum.Spira ? "spira-secret" : "krono-secret"),
				Accounts = { account }
			});
			return settings;
		}
	}
}
