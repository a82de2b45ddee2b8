/*
 * The constructor connects, signs in and opens the inbox for writing, so a bad server or login
 * throws there and the client is never built. GetNewMessages lists every UID in the inbox and
 * loads only those not in knownIds. DeleteMessage takes such a UID string back, marks that message
 * deleted and expunges it at once.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Rebex.Mail;
using System.Collections.Generic;

namespace Branonor.KronoDesk.Service.Common.Email
{
	/// <summary>
	/// Reads an account's inbox over IMAP, its messages keyed by their UID.
	/// </summary>
	public class IMAPClient : IMailServerClient
	{
		readonly ImapClient mClient = new ImapClient();

		/// <summary>
		/// A missing port becomes 0, and a missing UseSsl means no SSL. GoogleClient calls the
		/// protected constructor instead, with its own defaults.
		/// </summary>
		public IMAPClient(EmailServerAccountDetails account) : this(account.ServerName, account.ServerPort ?? 0, account.UseSsl == true, account) { }

		protected IMAPClient(string server, int port, bool useSsl, EmailServerAccountDetails account)
		{
			EvtLogger.Enter();
			mClient.Connect(server, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
			mClient.Authenticate(account.UserLogin, account.UserPassword);
			mClient.Inbox.Open(FolderAccess.ReadWrite);
			EvtLogger.Exit();
		}

		public Dictionary<string, MailMessage> GetNewMessages(List<string> knownIds)
		{
			EvtLogger.Enter();
			var messages = new Dictionary<string, MailMessage>();
			foreach (var uid in mClient.Inbox.Search(SearchQuery.All))
			{
				if (!knownIds.Contains(uid.ToString()))
				{
					var msg = new MailMessage();
					msg.Load(mClient.Inbox.GetStream(uid));
					messages[uid.ToString()] = msg;
				}
			}
			EvtLogger.Exit();
			return messages;
		}

		public void DeleteMessage(string id)
		{
			EvtLogger.Enter();
			var uid = UniqueId.Parse(id);
			mClient.Inbox.AddFlags(uid, MessageFlags.Deleted, true);
			mClient.Inbox.Expunge(new[] { uid });
			EvtLogger.Exit();
		}

		public void Disconnect()
		{
			mClient.Disconnect(true);
		}
	}
}
