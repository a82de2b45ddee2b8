//Stand-in for the Rebex mail library, which needs a paid licence key: only the members the service calls, handing the MIME work on to MimeKit.
//Strings that a message or part does not have are "" here, never null.
using MimeKit;
using Rebex.Mime.Headers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rebex.Mime.Headers
{
	/// <summary>
	/// One address of a message's From or CC header.
	/// </summary>
	public class MailAddress
	{
		public string Address { get; set; }
		public string DisplayName { get; set; }
	}

	/// <summary>
	/// The addresses of one header.
	/// </summary>
	public class HeaderValueCollection : List<MailAddress>
	{
		public HeaderValueCollection(InternetAddressList addresses)
		{
			AddRange(addresses.Mailboxes.Select(m => new MailAddress() { Address = m.Address ?? "", DisplayName = m.Name ?? "" }));
		}
	}

	/// <summary>
	/// A part's Content-ID, without its angle brackets.
	/// </summary>
	public class ContentId
	{
		public string Id { get; set; }
	}

	/// <summary>
	/// The value of one header.
	/// </summary>
	public class Header
	{
		public object Value { get; set; }
	}

	/// <summary>
	/// A message's headers by name; null for a header the message does not have.
	/// </summary>
	public class HeaderCollection
	{
		readonly HeaderList mHeaders;

		public HeaderCollection(HeaderList headers)
		{
			mHeaders = headers;
		}

		public Header this[string name] => mHeaders.Contains(name) ? new Header() { Value = mHeaders[name] } : null;
	}

	/// <summary>
	/// A date of a message.
	/// </summary>
	public class MailDateTime
	{
		public DateTime UniversalTime { get; set; }
	}
}

namespace Rebex.Mail
{
	/// <summary>
	/// An email message, loaded from and saved to its raw MIME form.
	/// </summary>
	public class MailMessage
	{
		MimeMessage mMessage = new MimeMessage();

		public void Load(Stream input)
		{
			mMessage = MimeMessage.Load(input);
		}

		public void Save(Stream output)
		{
			mMessage.WriteTo(output);
		}

		public HeaderValueCollection From => new HeaderValueCollection(mMessage.From);
		public HeaderValueCollection CC => new HeaderValueCollection(mMessage.Cc);
		public string Subject => mMessage.Subject ?? "";
		public HeaderCollection Headers => new HeaderCollection(mMessage.Headers);
		public bool HasBodyHtml => mMessage.HtmlBody != null;
		public bool HasBodyText => mMessage.TextBody != null;
		public string BodyHtml => mMessage.HtmlBody ?? "";
		public string BodyText => mMessage.TextBody ?? "";
		public MailDateTime ReceivedDate => new MailDateTime() { UniversalTime = mMessage.Date.UtcDateTime };

		public List<Attachment> Attachments => mMessage.Attachments.OfType<MimePart>().Select(p => new Attachment(p)).ToList();

		/// <summary>
		/// The inline parts that the HTML body refers to, such as images: neither attachments nor the body's text.
		/// </summary>
		public List<LinkedResource> Resources => mMessage.BodyParts.OfType<MimePart>().Where(p => !p.IsAttachment && !(p is TextPart)).Select(p => new LinkedResource(p)).ToList();
	}

	/// <summary>
	/// A file part of a message.
	/// </summary>
	public abstract class AttachmentBase
	{
		readonly MimePart mPart;

		protected AttachmentBase(MimePart part)
		{
			mPart = part;
		}

		public string FileName => mPart.FileName ?? "";
		public string DisplayName => mPart.ContentType.Name ?? FileName;
		public ContentId ContentId => new ContentId() { Id = mPart.ContentId ?? "" };

		public Stream GetContentStream()
		{
			var stream = new MemoryStream();
			mPart.Content.DecodeTo(stream);
			stream.Position = 0;
			return stream;
		}
	}

	public class Attachment : AttachmentBase
	{
		public Attachment(MimePart part) : base(part) { }
	}

	public class LinkedResource : AttachmentBase
	{
		public LinkedResource(MimePart part) : base(part) { }
	}
}
