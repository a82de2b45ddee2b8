namespace Branonor.KronoDesk.Service.Common.Email
{
	/// <summary>
	/// Reads a Gmail account over Gmail's IMAP with the account's login and app password; the account's own server settings, where set, point it elsewhere.
	/// </summary>
	public class GoogleClient : IMAPClient
	{
		public GoogleClient(EmailServerAccountDetails account) : base(account.ServerName ?? "imap.gmail.com", account.ServerPort ?? 993, account.UseSsl ?? true, account) { }
	}
}
