/*
 * Checks, for each of the three mail protocols, that a client lists a newly delivered message once
 * and skips it when its key is passed as already seen. After DeleteMessage and a new connection,
 * the message must be gone.
 */
using Branonor.KronoDesk.Service.Common.Email;
using Branonor.KronoDesk.Service.Common.Settings.Enumerations;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
	public class MailClientTests
	{
		/// <summary>
		/// Any type other than POP3 and IMAP opens an EWS client.
		/// </summary>
		static IMailServerClient open(Branonor.KronoDesk.Service.Common.EmailServerAccountDetails account) => account.ServerType switch
		{
			EmailServerTypeEnum.POP3 => new POP3Client(account),
			EmailServerTypeEnum.IMAP => new IMAPClient(account),
			_ => new EWSClient(account)
		};

		[Theory]
		[InlineData(EmailServerTypeEnum.POP3)]
		[InlineData(EmailServerTypeEnum.IMAP)]
		[InlineData(EmailServerTypeEnum.EWS)]
		public void NewMessageComesBackOnceAndIsGoneAfterDelete(EmailServerTypeEnum type)
		{
			var account = Host.Account(type);
			Host.Deliver(account, Host.Mail("Fred Bloggs <fred.bloggs@example.test>", "Hello " + type, "Body"));

			var client = open(account);
			var messages = client.GetNewMessages(new List<string>());
			var pair = Assert.Single(messages);
			Assert.Equal("Hello " + type, pair.Value.Subject);
			Assert.Equal("fred.bloggs@example.test", pair.Value.From.Single().Address);
			Assert.Empty(client.GetNewMessages(new List<string>() { pair.Key }));
			client.DeleteMessage(pair.Key);
			client.Disconnect();

			// A second connection shows whether the delete reached the server and not just the
			// first client's view.
			client = open(account);
			Assert.Empty(client.GetNewMessages(new List<string>()));
			client.Disconnect();
		}
	}
}
