/*
 * Shapes of the records sent to and read from the KronoDesk API, which ApplicationClientBase.call
 * turns to and from JSON by property name. The nullable ids can be left null on a record that the
 * client sends. Krono_RemoteDocument.GenerateFromMessage takes the subject-named .eml file from
 * EmailUtils.GetEmlFile and fills in a document aimed at one ticket, which
 * Kronodesk.Document_AddToTicket then posts.
 */
using Branonor.KronoDesk.Service.Common.Email;
using Rebex.Mail;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branonor.KronoDesk.Service.Common.ApplicationClient.APIClasses
{
	/// <summary>
	/// ArtifactTypeId carries the position as a number: Undefiened is 0, Ticket 1 and Product 2, so
	/// a ticket document is sent with 1.
	/// </summary>
	public enum Krono_ArtifactTypeEnum
	{
		Undefiened,
		Ticket,
		Product
	}

	public class Krono_RemoteProduct
	{
		public int ProductId { get; set; }
		public string ProductToken { get; set; }
		public string Name { get; set; }
	}

	public class Krono_RemoteUser
	{
		public long? UserId { get; set; }
	}

	public class Krono_RemoteUserCreateInfo
	{
		public string Login { get; set; }
		public string EmailAddress { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Password { get; set; }
		public string PasswordQuestion { get; set; }
		public string PasswordAnswer { get; set; }
		public bool Active { get; set; }
		public bool Approved { get; set; }
	}

	public class Krono_RemoteTicket
	{
		public long? TicketId { get; set; }
		public int ProductId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public long OpenerId { get; set; }
		public List<string> CCList { get; set; }
		public int SourceId { get; set; }
		public DateTime CreationDate { get; set; }
		public DateTime LastUpdateDate { get; set; }
		public DateTime AccessedDate { get; set; }
	}

	public class Krono_RemoteTicketNote
	{
		public long? NoteId { get; set; }
		public long TicketId { get; set; }
		public long? AuthorId { get; set; }
		public string Text { get; set; }
		public DateTime CreationDate { get; set; }
	}

	public class Krono_RemoteDocument
	{
		public long? AttachmentId { get; set; }
		public int AttachmentTypeId { get; set; }
		public int ArtifactId { get; set; }
		public int ArtifactTypeId { get; set; }
		public int AuthorId { get; set; }
		public string FilenameOrUrl { get; set; }
		public int Size { get; set; }
		public DateTime UploadDate { get; set; }
		/// <summary>
		/// One int per byte of the file, each from 0 to 255, so it goes out as a JSON array of
		/// numbers: the bytes 72 and 105 become [72,105].
		/// </summary>
		public int[] BinaryData { get; set; }

		/// <summary>
		/// The raw email as an .eml document on the ticket.
		/// </summary>
		public static Krono_RemoteDocument GenerateFromMessage(MailMessage msg, long ticketId)
		{
			(string name, byte[] data) = EmailUtils.GetEmlFile(msg);
			// ArtifactId is the ticket id cast to int, and it also picks the URL that
			// Document_AddToTicket posts to. Size counts the .eml's bytes, so a 2,048-byte file
			// gives 2048.
			return new Krono_RemoteDocument()
			{
				AttachmentTypeId = 1,
				ArtifactId = (int)ticketId,
				ArtifactTypeId = (int)Krono_ArtifactTypeEnum.Ticket,
				FilenameOrUrl = name,
				Size = data.Length,
				UploadDate = DateTime.UtcNow,
				BinaryData = data.Select(b => (int)b).ToArray()
			};
		}
	}
}
