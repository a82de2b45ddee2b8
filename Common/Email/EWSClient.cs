using Rebex.Mail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;

namespace Branonor.KronoDesk.Service.Common.Email
{
	/// <summary>
	/// Reads an account's Exchange inbox with Exchange Web Services (SOAP over HTTP to the URL in the account's server setting), its messages keyed by their item id.
	/// </summary>
	public class EWSClient : IMailServerClient
	{
		static readonly XNamespace TYPES = "http://schemas.microsoft.com/exchange/services/2006/types";
		readonly EmailServerAccountDetails mAccount;

		public EWSClient(EmailServerAccountDetails account)
		{
			mAccount = account;
		}

		public Dictionary<string, MailMessage> GetNewMessages(List<string> knownIds)
		{
			EvtLogger.Enter();
			var messages = new Dictionary<string, MailMessage>();
			var found = call("<m:FindItem Traversal=\"Shallow\"><m:ItemShape><t:BaseShape>IdOnly</t:BaseShape></m:ItemShape><m:ParentFolderIds><t:DistinguishedFolderId Id=\"inbox\"/></m:ParentFolderIds></m:FindItem>");
			foreach (string id in found.Descendants(TYPES + "ItemId").Select(i => (string)i.Attribute("Id")).Where(id => !knownIds.Contains(id)))
			{
				var item = call($"<m:GetItem><m:ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></m:ItemShape><m:ItemIds>{itemId(id)}</m:ItemIds></m:GetItem>");
				var msg = new MailMessage();
				msg.Load(new MemoryStream(Convert.FromBase64String(item.Descendants(TYPES + "MimeContent").Single().Value)));
				messages[id] = msg;
			}
			EvtLogger.Exit();
			return messages;
		}

		public void DeleteMessage(string id)
		{
			EvtLogger.Enter();
			call($"<m:DeleteItem DeleteType=\"MoveToDeletedItems\"><m:ItemIds>{itemId(id)}</m:ItemIds></m:DeleteItem>");
			EvtLogger.Exit();
		}

		public void Disconnect() { }

		static string itemId(string id) => $"<t:ItemId Id=\"{SecurityElement.Escape(id)}\"/>";

		/// <summary>
		/// Sends one operation in a SOAP envelope and returns the response; throws where the server answers with an error.
		/// </summary>
		XDocument call(string operation)
		{
			string envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"" + TYPES + "\" xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><soap:Body>" + operation + "</soap:Body></soap:Envelope>";
			var response = XDocument.Parse(WebUtils.Send("POST", mAccount.ServerName, mAccount.UserLogin, mAccount.UserPassword, "text/xml; charset=utf-8", envelope));
			var error = response.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass")?.Value == "Error");
			if (error != null)
				throw new InvalidOperationException("Exchange answered: " + error.Value);
			return response;
		}
	}
}
