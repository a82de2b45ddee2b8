using Branonor.KronoDesk.Service.Common.Settings.Enumerations;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace Branonor.KronoDesk.Service.Common
{
	/// <summary>
	/// The service's settings, read from a JSON file.
	/// </summary>
	public class SettingsStorage_300
	{
		/// <summary>
		/// Seconds to wait between two runs over all accounts.
		/// </summary>
		public int PollIntervalSeconds { get; set; } = 60;

		/// <summary>
		/// Regular expressions: a message whose subject matches one is not imported.
		/// </summary>
		public List<string> SubjectFilters { get; set; } = new List<string>();

		/// <summary>
		/// Regular expressions: a message whose sender's address matches one is not imported.
		/// </summary>
		public List<string> SenderFilters { get; set; } = new List<string>();

		public List<WebApplicationDetails> Applications { get; set; } = new List<WebApplicationDetails>();

		public static SettingsStorage_300 Load(string path)
		{
			EvtLogger.Enter();
			var settings = JsonConvert.DeserializeObject<SettingsStorage_300>(File.ReadAllText(path));
			EvtLogger.Exit();
			return settings;
		}
	}

	/// <summary>
	/// An application that mail is imported into, how to sign in to it, and the mail accounts imported into it.
	/// </summary>
	public class WebApplicationDetails
	{
		public ApplicationTypeEnum ApplicationType { get; set; }
		public string ServerAppUrl { get; set; }
		public string UserLogin { get; set; }
		public string UserPassword { get; set; }
		public List<EmailServerAccountDetails> Accounts { get; set; } = new List<EmailServerAccountDetails>();
	}

	/// <summary>
	/// A mail account to import from, and how its mail is imported.
	/// </summary>
	public class EmailServerAccountDetails
	{
		public int? AccountID { get; set; }
		public string AccountEmail { get; set; }
		public EmailServerTypeEnum ServerType { get; set; }

		/// <summary>
		/// The mail server's host name, or for EWS the URL of its service; Gmail's when not set for a Google account.
		/// </summary>
		public string ServerName { get; set; }
		public int? ServerPort { get; set; }
		public bool? UseSsl { get; set; }
		public string UserLogin { get; set; }
		public string UserPassword { get; set; }

		/// <summary>
		/// The project or product that new incidents and tickets go into.
		/// </summary>
		public int? ProductId { get; set; }
		public bool UseRegexToMatch { get; set; }
		public bool SaveRawEmailAsAttachment { get; set; }
		public bool Save3rdPartyAsAttachment { get; set; }
		public bool RemoveFromServer { get; set; }
	}
}
