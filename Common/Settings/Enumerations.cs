namespace Branonor.KronoDesk.Service.Common.Settings.Enumerations
{
	/// <summary>
	/// The kinds of mail server that an account is read from.
	/// </summary>
	public enum EmailServerTypeEnum
	{
		POP3,
		IMAP,
		Google,
		EWS
	}

	/// <summary>
	/// The applications that mail is imported into.
	/// </summary>
	public enum ApplicationTypeEnum
	{
		Spira,
		KronoDesk
	}
}
