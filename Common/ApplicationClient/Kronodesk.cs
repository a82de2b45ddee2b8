using Branonor.KronoDesk.Service.Common.ApplicationClient.APIClasses;
using Branonor.KronoDesk.Service.Common.Email;
using System;
using System.Collections.Generic;

namespace Branonor.KronoDesk.Service.Common.ApplicationClient
{
	/// <summary>
	/// Client of a KronoDesk application's API.
	/// </summary>
	public class Kronodesk : ApplicationClientBase
	{
		public Kronodesk(WebApplicationDetails server) : base(server) { }

		public List<Krono_RemoteProduct> Products_Retrieve() => call<List<Krono_RemoteProduct>>("GET", "products");

		public List<string> System_BlockedEmails() => call<List<string>>("GET", "system/blockedemails");

		/// <summary>
		/// The application's reply separators, also left where EmailUtils.GetTextFromEMail cuts replies with them.
		/// </summary>
		public List<string> System_Seperators() => EmailUtils.ReplySeparators = call<List<string>>("GET", "system/separators");

		/// <summary>
		/// The user with that email address; null where there is none.
		/// </summary>
		public Krono_RemoteUser Users_RetrieveByEmail(string email) => call<Krono_RemoteUser>("GET", "users?email=" + Uri.EscapeDataString(email));

		public Krono_RemoteUser User_Create(Krono_RemoteUserCreateInfo user) => call<Krono_RemoteUser>("POST", "users", user);

		/// <summary>
		/// The ticket; null where there is none.
		/// </summary>
		public Krono_RemoteTicket Ticket_Retrieve(long ticketId) => call<Krono_RemoteTicket>("GET", $"tickets/{ticketId}");

		public Krono_RemoteTicket Ticket_Create(Krono_RemoteTicket ticket) => call<Krono_RemoteTicket>("POST", "tickets", ticket);

		public void Ticket_Update(Krono_RemoteTicket ticket) => call<object>("PUT", $"tickets/{ticket.TicketId}", ticket);

		public Krono_RemoteTicketNote Ticket_AddNote(Krono_RemoteTicketNote note) => call<Krono_RemoteTicketNote>("POST", $"tickets/{note.TicketId}/notes", note);

		public Krono_RemoteDocument Document_AddToTicket(Krono_RemoteDocument document) => call<Krono_RemoteDocument>("POST", $"tickets/{document.ArtifactId}/documents", document);
	}
}
