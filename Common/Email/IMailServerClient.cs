using Rebex.Mail;
using System.Collections.Generic;

namespace Branonor.KronoDesk.Service.Common.Email
{
	/// <summary>
	/// A connection to an account's mail server.
	/// </summary>
	public interface IMailServerClient
	{
		/// <summary>
		/// The messages whose server ids are not in the known list, keyed by those ids.
		/// </summary>
		Dictionary<string, MailMessage> GetNewMessages(List<string> knownIds);

		void DeleteMessage(string id);

		void Disconnect();
	}
}
