/*
 * Shapes of the records sent to and read from the Spira API as JSON.
 * Spira_RemoteDocument.GenerateFromMessage takes the .eml file from EmailUtils.GetEmlFile and
 * fills in a document in one project, linked to the one artifact that the mail belongs to, ready
 * for SpiraPlan.Document_Add.
 */
using Branonor.KronoDesk.Service.Common.Email;
using Rebex.Mail;
using System;
using System.Collections.Generic;

namespace Branonor.KronoDesk.Service.Common.ApplicationClient.APIClasses
{
	/// <summary>
	/// Numbered by position, from None as 0 to Project as 7, with Incident as 3. SpiraPlan writes
	/// these into its URLs by name, such as artifacts/Incident/12, while documents carry the
	/// number.
	/// </summary>
	public enum Spira_ArtifactTypeEnum
	{
		None,
		Requirement,
		TestCase,
		Incident,
		Release,
		Task,
		TestSet,
		Project
	}

	public class Spira_RemoteUser
	{
		public int? UserId { get; set; }
		public string EmailAddress { get; set; }
	}

	public class Spira_RemoteProject
	{
		public int? ProjectId { get; set; }
		public string Name { get; set; }
	}

	public class Spira_RemoteComment
	{
		public int ArtifactId { get; set; }
		public int? UserId { get; set; }
		public string Text { get; set; }
		public DateTime CreationDate { get; set; }
	}

	public class Spira_RemoteIncident
	{
		public int? IncidentId { get; set; }
		public int ProjectId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int? OpenerId { get; set; }
		public DateTime CreationDate { get; set; }
		public DateTime LastUpdateDate { get; set; }
		public DateTime ConcurrencyDate { get; set; }
	}

	public class Spira_RemoteLinkedArtifact
	{
		public int ArtifactId { get; set; }
		public int ArtifactTypeId { get; set; }
		public string Name { get; set; }
		public DateTime LastUpdateDate { get; set; }
	}

	public class Spira_RemoteDocument
	{
		public int? AttachmentId { get; set; }
		public int AttachmentTypeId { get; set; }
		public int ProjectId { get; set; }
		public int? AuthorId { get; set; }
		public string FilenameOrUrl { get; set; }
		public int Size { get; set; }
		public DateTime UploadDate { get; set; }
		public DateTime EditedDate { get; set; }
		/// <summary>
		/// Kept as bytes, which Json.NET writes as one base64 string, unlike the number array of
		/// Krono_RemoteDocument.
		/// </summary>
		public byte[] BinaryData { get; set; }
		public List<Spira_RemoteLinkedArtifact> AttachedArtifacts { get; set; }

		/// <summary>
		/// The raw email as an .eml document linked to the artifact.
		/// </summary>
		public static Spira_RemoteDocument GenerateFromMessage(MailMessage msg, int projectId, int artifactId, Spira_ArtifactTypeEnum artifactType, int? authorId)
		{
			(string name, byte[] data) = EmailUtils.GetEmlFile(msg);
			// The single linked artifact takes the file's name, so a mail titled 'Printer down'
			// gives 'Printer down.eml' on both. The three times come from separate DateTime.UtcNow
			// reads.
			return new Spira_RemoteDocument()
			{
				AttachmentTypeId = 1,
				ProjectId = projectId,
				AuthorId = authorId,
				FilenameOrUrl = name,
				Size = data.Length,
				UploadDate = DateTime.UtcNow,
				EditedDate = DateTime.UtcNow,
				BinaryData = data,
				AttachedArtifacts = new List<Spira_RemoteLinkedArtifact>() { new Spira_RemoteLinkedArtifact() { ArtifactId = artifactId, ArtifactTypeId = (int)artifactType, Name = name, LastUpdateDate = DateTime.UtcNow } }
			};
		}
	}
}
