namespace Branonor.KronoDesk.Service.Common.Extensions
{
	public static class CommonExtensions
	{
		/// <summary>
		/// Joins a base URL and a segment with one slash, whichever slashes or backslashes stand at the joint.
		/// </summary>
		public static string JoinUriSegments(this string baseUrl, string segment)
		{
			return baseUrl.TrimEnd('/', '\\') + "/" + segment.TrimStart('/', '\\');
		}

		public static string Fmt(this string format, params object[] args)
		{
			return string.Format(format, args);
		}

		/// <summary>
		/// The object's text, or "" for null.
		/// </summary>
		public static string ToSafeString(this object value)
		{
			return value?.ToString() ?? "";
		}
	}
}
