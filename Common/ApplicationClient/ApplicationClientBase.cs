using Branonor.KronoDesk.Service.Common.Extensions;
using Newtonsoft.Json;
using System.Net;
using System.Runtime.CompilerServices;

namespace Branonor.KronoDesk.Service.Common.ApplicationClient
{
	/// <summary>
	/// Calls a web application's JSON API below its ServerAppUrl, signed in with the configured login.
	/// </summary>
	public abstract class ApplicationClientBase
	{
		readonly WebApplicationDetails mServer;

		protected ApplicationClientBase(WebApplicationDetails server)
		{
			mServer = server;
		}

		/// <summary>
		/// Sends the body as JSON and reads the answer; default where the application has no such thing (HTTP 404).
		/// </summary>
		protected T call<T>(string method, string path, object body = null, [CallerMemberName] string apiMethod = "")
		{
			EvtLogger.Enter(apiMethod);
			try
			{
				string json = WebUtils.Send(method, mServer.ServerAppUrl.JoinUriSegments(path), mServer.UserLogin, mServer.UserPassword, "application/json", body == null ? null : JsonConvert.SerializeObject(body));
				return JsonConvert.DeserializeObject<T>(json);
			}
			catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
			{
				return default;
			}
			finally
			{
				EvtLogger.Exit(apiMethod);
			}
		}
	}
}
