using System.Text.RegularExpressions;

namespace Branonor.KronoDesk.Service.Common
{
	/// <summary>
	/// Patterns shared by the importers.
	/// </summary>
	public static class Global
	{
		/// <summary>
		/// An artifact token such as [TK:177], [PR-3] or &lt;IN:12&gt;.
		/// </summary>
		public static readonly Regex ARTIFACT_REGEX = new Regex(@"[\[<](?<type>[A-Z]{2})[:\-](?<id>[0-9]+)[\]>]", RegexOptions.Compiled);

		/// <summary>
		/// A plain-text placeholder of an inline image, such as [cid:image001.png@01D2] or [image: photo.png].
		/// </summary>
		public static readonly Regex INLINE_IMAGE_REGEX1 = new Regex(@"\[(?:cid|image):\s*(?<imagename>[^\]\s]+)\s*\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// The cid: source of an HTML image, the "cid:" included.
		/// </summary>
		public static readonly Regex INLINE_IMAGE_REGEX2 = new Regex(@"src\s*=\s*[""'](?<imagename>cid:[^""']+)[""']", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	}
}
