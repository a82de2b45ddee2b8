using Rebex.Mail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Branonor.KronoDesk.Service.Common.Email
{
	/// <summary>
	/// What the importers ask of a message: whether to import it, its text, subject and sender.
	/// </summary>
	public static class EmailUtils
	{
		/// <summary>
		/// The application's reply separators: a reply's new text ends at the first of them. Loaded by Kronodesk.System_Seperators.
		/// </summary>
		public static List<string> ReplySeparators { get; set; } = new List<string>();

		/// <summary>
		/// Whether the message passes the settings' filters and its sender is not blocked; else the reason, naming the filter that dropped it.
		/// </summary>
		public static (bool, string) DoesMessageClearFilters(MailMessage msg, SettingsStorage_300 settings, List<string> blockedSenders = null)
		{
			EvtLogger.Enter();
			string sender = msg.From.FirstOrDefault()?.Address ?? "";
			string reason = null;
			if (blockedSenders != null && blockedSenders.Any(b => string.Equals(b.Trim(), sender, StringComparison.OrdinalIgnoreCase)))
				reason = $"Sender '{sender}' is on the application's list of blocked addresses.";
			else if (settings.SenderFilters.FirstOrDefault(f => Regex.IsMatch(sender, f, RegexOptions.IgnoreCase)) is string senderFilter)
				reason = $"Sender '{sender}' matched the sender filter '{senderFilter}'.";
			else if (settings.SubjectFilters.FirstOrDefault(f => Regex.IsMatch(msg.Subject, f, RegexOptions.IgnoreCase)) is string subjectFilter)
				reason = $"Subject matched the subject filter '{subjectFilter}'.";
			EvtLogger.Exit();
			return (reason == null, reason);
		}

		/// <summary>
		/// The message's HTML body where it has one, else its text; with onlyNewText, cut at the first reply separator.
		/// </summary>
		public static string GetTextFromEMail(this MailMessage msg, bool onlyNewText = true)
		{
			EvtLogger.Enter();
			string text = msg.HasBodyHtml ? msg.BodyHtml : msg.BodyText;
			if (onlyNewText)
			{
				int cut = ReplySeparators.Select(s => text.IndexOf(s, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(text.Length).Min();
				text = text.Substring(0, cut).TrimEnd();
			}
			EvtLogger.Exit();
			return text;
		}

		/// <summary>
		/// The subject without its reply and forward prefixes, cut to the given length.
		/// </summary>
		public static string GetCleanedSubjectLine(this MailMessage msg, int maxLength)
		{
			EvtLogger.Enter();
			string subject = Regex.Replace(msg.Subject, @"^(\s*(re|fw|fwd)\s*:)+", "", RegexOptions.IgnoreCase).Trim();
			EvtLogger.Exit();
			return subject.Length > maxLength ? subject.Substring(0, maxLength) : subject;
		}

		/// <summary>
		/// A few lines that tell the message apart, and why it was not imported where a reason is given.
		/// </summary>
		public static string MessageNoImportSummary(MailMessage msg, string msgId, string reason)
		{
			EvtLogger.Enter();
			var from = msg.From.FirstOrDefault();
			string summary = $"Message ID: {msgId}{Environment.NewLine}From: {from?.DisplayName} <{from?.Address}>{Environment.NewLine}Subject: {msg.Subject}{Environment.NewLine}Date: {msg.ReceivedDate.UniversalTime:u}";
			EvtLogger.Exit();
			return reason == null ? summary : $"Message '{msgId}' not imported: {reason}{Environment.NewLine}{summary}";
		}

		/// <summary>
		/// Splits a sender's display name, "First Last" or "Last, First", into its first and last names.
		/// </summary>
		public static (string, string) GetFullNameFromAddress(string displayName)
		{
			EvtLogger.Enter();
			string name = (displayName ?? "").Trim().Trim('"', '\'').Trim();
			int comma = name.IndexOf(',');
			int space = name.IndexOf(' ');
			var names = comma >= 0 ? (name.Substring(comma + 1).Trim(), name.Substring(0, comma).Trim())
				: space >= 0 ? (name.Substring(0, space), name.Substring(space + 1).Trim())
				: (name, "");
			EvtLogger.Exit();
			return names;
		}

		/// <summary>
		/// The raw message as an .eml file named after its subject.
		/// </summary>
		public static (string, byte[]) GetEmlFile(MailMessage msg)
		{
			EvtLogger.Enter();
			using (var stream = new MemoryStream())
			{
				msg.Save(stream);
				string name = string.Concat(msg.GetCleanedSubjectLine(50).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
				EvtLogger.Exit();
				return ((name.Length > 0 ? name : "Email") + ".eml", stream.ToArray());
			}
		}
	}
}
