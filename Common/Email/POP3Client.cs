/*
 * The constructor connects and signs in. GetNewMessages refreshes mUids, where position i holds
 * the UIDL of message i, and loads the messages not in knownIds. DeleteMessage finds an id's
 * position in that list, so it needs an earlier GetNewMessages in the same session, and the server
 * applies the deletions only when Disconnect quits.
 */
using MailKit.Net.Pop3;
using MailKit.Security;
using Rebex.Mail;
using System.Collections.Generic;

namespace Branonor.KronoDesk.Service.Common.Email
{
	/// <summary>
	/// Reads an account over POP3, its messages keyed by their UIDL; deletions take effect on Disconnect.
	/// </summary>
	public class POP3Client : IMailServerClient
	{
		readonly Pop3Client mClient = new Pop3Client();
		IList<string> mUids = new List<string>();

		public POP3Client(EmailServerAccountDetails account)
		{
			EvtLogger.Enter();
			mClient.Connect(account.ServerName, account.ServerPort ?? 0, account.UseSsl == true ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
			mClient.Authenticate(account.UserLogin, account.UserPassword);
			EvtLogger.Exit();
		}

		public Dictionary<string, MailMessage> GetNewMessages(List<string> knownIds)
		{
			EvtLogger.Enter();
			var messages = new Dictionary<string, MailMessage>();
			mUids = mClient.GetMessageUids();
			for (int i = 0; i < mUids.Count; i++)
			{
				if (!knownIds.Contains(mUids[i]))
				{
					var msg = new MailMessage();
					msg.Load(mClient.GetStream(i));
					messages[mUids[i]] = msg;
				}
			}
			EvtLogger.Exit();
			return messages;
		}

		public void DeleteMessage(string id)
		{
			EvtLogger.Enter();
			mClient.DeleteMessage(mUids.IndexOf(id));
			EvtLogger.Exit();
		}

		public void Disconnect()
		{
			// True sends QUIT, the step at which the marked messages are removed.
			mClient.Disconnect(true);
		}
	}
}
