namespace Branonor.KronoDesk.Service.Common.APIClasses
{
	/// <summary>
	/// Ties a saved attachment to the names that the message's text refers to it by.
	/// </summary>
	public class AttachmentMapping
	{
		public int AttachmentId { get; set; }
		public string Filename { get; set; }
		public string DisplayName { get; set; }
		public string EWSContentId { get; set; }
	}
}
