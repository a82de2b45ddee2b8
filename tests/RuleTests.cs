/*
 * Unit tests of the program's message rules: filters, reply separators, subject cleaning, name
 * splitting and the artifact-token regex, all run on messages built with Host.Mail.
 */
using Branonor.KronoDesk.Service.Common;
using Branonor.KronoDesk.Service.Common.Email;
using MimeKit;
using Rebex.Mail;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	public class RuleTests
	{
		/// <summary>
		/// Writes the MimeKit message to memory and loads it back as the Rebex MailMessage that the
		/// rules take. The stream must be rewound to its start before loading.
		/// </summary>
		static MailMessage load(string from, string subject, string text)
		{
			var stream = new MemoryStream();
			Host.Mail(from, subject, text).WriteTo(stream);
			stream.Position = 0;
			var msg = new MailMessage();
			msg.Load(stream);
			return msg;
		}

		[Fact]
		public void FiltersDropAMessageAndNameTheFilter()
		{
			var settings = new SettingsStorage_300() { SubjectFilters = { "^Out of office" }, SenderFilters = { @"@noreply\." } };
			var blocked = new List<string>() { "spammer@example.test" };
			Assert.Equal((true, null), EmailUtils.DoesMessageClearFilters(load("fred.bloggs@example.test", "Printer on fire", ""), settings, blocked));

			(bool ok, string reason) = EmailUtils.DoesMessageClearFilters(load("fred.bloggs@example.test", "Out of office until Monday", ""), settings);
			Assert.False(ok);
			Assert.Contains("subject filter '^Out of office'", reason);

			(ok, reason) = EmailUtils.DoesMessageClearFilters(load("news@noreply.example.test", "Printer on fire", ""), settings, blocked);
			Assert.False(ok);
			Assert.Contains(@"sender filter '@noreply\.'", reason);

			(ok, reason) = EmailUtils.DoesMessageClearFilters(load("Spammer@Example.test", "Printer on fire", ""), settings, blocked);
			Assert.False(ok);
			Assert.Contains("blocked", reason);
		}

		[Fact]
		public void AReplyIsCutAtItsSeparator()
		{
			// ReplySeparators is static, so this sets it for every later use in the run. The
			// message writes the separator in lower case, so the match must ignore case.
			EmailUtils.ReplySeparators = new List<string>() { "-- Reply above this line --" };
			var msg = load("fred.bloggs@example.test", "RE: Printer on fire", "It is out now.\n-- reply above this line --\nThe printer is on fire.");
			Assert.Equal("It is out now.", msg.GetTextFromEMail());
			Assert.Contains("The printer is on fire.", msg.GetTextFromEMail(false));
		}

		[Fact]
		public void ASubjectIsCleanedAndShortened()
		{
			// The reply and forward prefixes are removed, then "Printer on fire" is cut to 7
			// characters, giving "Printer".
			Assert.Equal("Printer", load("fred.bloggs@example.test", "RE: Fwd: Printer on fire", "").GetCleanedSubjectLine(7));
		}

		[Fact]
		public void ADisplayNameIsSplitIntoFirstAndLast()
		{
			Assert.Equal(("Fred", "Bloggs"), EmailUtils.GetFullNameFromAddress("Fred Bloggs"));
			// A "Last, First" name is swapped round, and a single word gives an empty last name.
			Assert.Equal(("Fred", "Bloggs"), EmailUtils.GetFullNameFromAddress("Bloggs, Fred"));
			Assert.Equal(("Fred", ""), EmailUtils.GetFullNameFromAddress("Fred"));
		}

		[Fact]
		public void ArtifactTokensAreFound()
		{
			var tokens = Global.ARTIFACT_REGEX.Matches("RE: Jam [TK:177] in <PR-3>, not [tk:1]").Cast<Match>().Select(m => (m.Groups["type"].Value, m.Groups["id"].Value));
			// Both the [TK:177] and <PR-3> forms match, but the lower-case [tk:1] does not.
			Assert.Equal(new[] { ("TK", "177"), ("PR", "3") }, tokens);
		}
	}
}
