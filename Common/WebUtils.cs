using System;
using System.Net;
using System.Text;

namespace Branonor.KronoDesk.Service.Common
{
	/// <summary>
	/// HTTP requests to the applications and mail servers, signed in with basic authentication.
	/// </summary>
	public static class WebUtils
	{
		/// <summary>
		/// Sends the body (none for null) and returns the response's body.
		/// </summary>
		public static string Send(string method, string url, string login, string password, string contentType, string body)
		{
			EvtLogger.Enter();
			using (var web = new WebClient() { Encoding = Encoding.UTF8 })
			{
				web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
				web.Headers[HttpRequestHeader.ContentType] = contentType;
				string response = body == null ? web.DownloadString(url) : web.UploadString(url, method, body);
				EvtLogger.Exit();
				return response;
			}
		}
	}
}
