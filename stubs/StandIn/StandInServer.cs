//Stand-in for the Spira and KronoDesk web applications and an Exchange server, which can't be had here: one small program on 127.0.0.1
//that serves from memory the API calls and the Exchange Web Services operations that the email import service makes, and prints each thing it stores.
//Spira answers below /spira/, KronoDesk below /krono/, both seeded from a JSON data file; Exchange answers at /ews, its mailbox a folder of .eml files.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace StandIn
{
	public class StandInServer
	{
		static readonly string[] ROUTE_WORDS = { "users", "projects", "artifacts", "project", "comments", "documents", "incidents", "products", "system", "blockedemails", "separators", "tickets", "notes" };
		readonly HttpListener mListener = new HttpListener();
		readonly string mMailbox;

		/// <summary>
		/// What the applications hold: "spira" and "krono", each with its login, password and lists; "ews" with the mailbox's login and password.
		/// </summary>
		public JObject Data { get; }

		public StandInServer(int port, string dataFile, string mailboxFolder)
		{
			Data = JObject.Parse(File.ReadAllText(dataFile));
			mMailbox = mailboxFolder;
			Directory.CreateDirectory(mMailbox);
			mListener.Prefixes.Add($"http://127.0.0.1:{port}/");
		}

		static void Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("Usage: mono StandIn.exe PORT DATA.json MAILBOX-FOLDER");
				return;
			}
			new StandInServer(int.Parse(args[0]), args[1], args[2]).Start();
			Console.WriteLine($"Spira at http://127.0.0.1:{args[0]}/spira, KronoDesk at http://127.0.0.1:{args[0]}/krono, Exchange at http://127.0.0.1:{args[0]}/ews (mailbox {args[2]}).");
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			mListener.Start();
			new Thread(() =>
			{
				while (mListener.IsListening)
				{
					try
					{
						answer(mListener.GetContext());
					}
					catch (Exception) when (!mListener.IsListening) { }
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			mListener.Close();
		}

		void answer(HttpListenerContext ctx)
		{
			var req = ctx.Request;
			string[] path = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
			var app = (JObject)Data[path[0]];
			string login = req.Headers["Authorization"] == null ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(req.Headers["Authorization"].Substring(6)));
			int status = 200;
			string response;
			if (app == null)
				(status, response) = (404, "null");
			else if (login != $"{app["login"]}:{app["password"]}")
				(status, response) = (401, "\"Wrong login or password.\"");
			else
			{
				try
				{
					string route = req.HttpMethod + " " + string.Join("/", path.Skip(1).Select(p => ROUTE_WORDS.Contains(p) ? p : "#"));
					response = path[0] == "ews" ? exchange(XDocument.Parse(body)) : JsonConvert.SerializeObject(path[0] == "spira" ? spira(route, path, body) : krono(route, path, req.QueryString["email"], body));
				}
				catch (Exception ex)
				{
					(status, response) = (500, JsonConvert.SerializeObject(ex.Message));
				}
				if (response == "null")
					status = 404;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(response);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = path[0] == "ews" ? "text/xml; charset=utf-8" : "application/json";
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		JToken spira(string route, string[] path, string body)
		{
			var spira = Data["spira"];
			var artifacts = (JArray)spira["artifacts"];
			JToken artifact(string type, string id) => artifacts.FirstOrDefault(a => (string)a["ArtifactType"] == type && (string)a["ArtifactId"] == id);
			switch (route)
			{
				case "GET users":
				case "GET projects":
					return spira[path[1]];
				case "GET artifacts/#/#/project":
					return artifact(path[2], path[3])?["ProjectId"];
				case "GET projects/#/artifacts/#/#":
					return (string)artifact(path[4], path[5])?["ProjectId"] == path[2] ? true : (JToken)null;
				case "POST projects/#/artifacts/#/#/comments":
					return store(spira, "comments", "CommentId", body, $"comment on {path[4]} #{path[5]}", "Text", new JObject() { ["ArtifactType"] = path[4], ["ProjectId"] = int.Parse(path[2]) });
				case "POST projects/#/documents":
					return store(spira, "documents", "AttachmentId", body, $"document in project #{path[2]}", "FilenameOrUrl", null);
				case "POST projects/#/incidents":
					var incident = store(spira, "artifacts", "ArtifactId", body, $"incident in project #{path[2]}", "Name", new JObject() { ["ArtifactType"] = "Incident" });
					incident["IncidentId"] = incident["ArtifactId"];
					return incident;
				case "GET projects/#/incidents/#":
					return artifact("Incident", path[4]);
				case "PUT projects/#/incidents/#":
					return update(artifact("Incident", path[4]), body, $"spira: updated incident #{path[4]}");
			}
			return null;
		}

		JToken krono(string route, string[] path, string email, string body)
		{
			var krono = Data["krono"];
			JToken ticket(string id) => krono["tickets"].FirstOrDefault(t => (string)t["TicketId"] == id);
			switch (route)
			{
				case "GET products":
					return krono["products"];
				case "GET system/blockedemails":
				case "GET system/separators":
					return krono[path[2]];
				case "GET users":
					return krono["users"].FirstOrDefault(u => string.Equals((string)u["EmailAddress"], email, StringComparison.OrdinalIgnoreCase));
				case "POST users":
					return store(krono, "users", "UserId", body, "user", "Login", null);
				case "POST tickets":
					return store(krono, "tickets", "TicketId", body, "ticket", "Name", null);
				case "GET tickets/#":
					return ticket(path[2]);
				case "PUT tickets/#":
					return update(ticket(path[2]), body, $"krono: updated ticket #{path[2]}");
				case "POST tickets/#/notes":
					return ticket(path[2]) == null ? null : store(krono, "notes", "NoteId", body, $"note on ticket #{path[2]}", "Text", null);
				case "POST tickets/#/documents":
					return ticket(path[2]) == null ? null : store(krono, "documents", "AttachmentId", body, $"document on ticket #{path[2]}", "FilenameOrUrl", null);
			}
			return null;
		}

		/// <summary>
		/// Adds the posted item to the application's list under a new id, and prints it.
		/// </summary>
		static JObject store(JToken app, string list, string idField, string body, string what, string textField, JObject extra)
		{
			var item = JObject.Parse(body);
			if (extra != null)
				item.Merge(extra);
			item[idField] = app[list].Select(i => (int)i[idField]).DefaultIfEmpty(0).Max() + 1;
			((JArray)app[list]).Add(item);
			string text = ((string)item[textField] ?? "").Replace("\r", "").Replace("\n", " ");
			Console.WriteLine($"{app.Path}: stored {what}: #{item[idField]} '{(text.Length > 100 ? text.Substring(0, 100) + "…" : text)}'");
			return item;
		}

		static JToken update(JToken item, string body, string what)
		{
			if (item != null)
			{
				((JObject)item).Merge(JObject.Parse(body), new JsonMergeSettings() { MergeArrayHandling = MergeArrayHandling.Replace });
				Console.WriteLine(what);
			}
			return item;
		}

		/// <summary>
		/// Answers one EWS operation: FindItem, GetItem with the MIME content, or DeleteItem.
		/// </summary>
		string exchange(XDocument request)
		{
			var operation = request.Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
			var ids = operation.Descendants().Where(e => e.Name.LocalName == "ItemId").Select(e => (string)e.Attribute("Id")).ToList();
			string messages = "";
			switch (operation.Name.LocalName)
			{
				case "FindItem":
					// FindItem here ignores the folder, view, paging and restriction in the
					// request and lists every .eml file in the mailbox folder, using file names as
					// item ids, in one response without paging attributes. Exchange lists only the
					// requested folder's items, page by page, under its own ids.
					string items = string.Concat(Directory.GetFiles(mMailbox, "*.eml").Select(f => $"<t:Message><t:ItemId Id=\"{SecurityElement.Escape(Path.GetFileName(f))}\"/></t:Message>"));
					messages = $"<m:FindItemResponseMessage ResponseClass=\"Success\"><m:ResponseCode>NoError</m:ResponseCode><m:RootFolder><t:Items>{items}</t:Items></m:RootFolder></m:FindItemResponseMessage>";
					break;
				case "GetItem":
				case "DeleteItem":
					// GetItem always returns the base64 MIME content, whatever item shape the
					// request names, whereas Exchange includes MimeContent only when the shape
					// asks for it.
					foreach (string id in ids)
					{
						string file = Path.Combine(mMailbox, Path.GetFileName(id));
						string tag = $"m:{operation.Name.LocalName}ResponseMessage";
						if (!File.Exists(file))
							messages += $"<{tag} ResponseClass=\"Error\"><m:MessageText>The item {SecurityElement.Escape(id)} was not found.</m:MessageText><m:ResponseCode>ErrorItemNotFound</m:ResponseCode></{tag}>";
						else if (operation.Name.LocalName == "GetItem")
							messages += $"<{tag} ResponseClass=\"Success\"><m:ResponseCode>NoError</m:ResponseCode><m:Items><t:Message><t:MimeContent CharacterSet=\"UTF-8\">{Convert.ToBase64String(File.ReadAllBytes(file))}</t:MimeContent><t:ItemId Id=\"{SecurityElement.Escape(id)}\"/></t:Message></m:Items></{tag}>";
						else
						{
							// The file is removed at once and the request's DeleteType is ignored,
							// whereas Exchange moves the item to Deleted Items or deletes it soft
							// or hard as that attribute says.
							File.Delete(file);
							Console.WriteLine($"ews: deleted item {id}");
							messages += $"<{tag} ResponseClass=\"Success\"><m:ResponseCode>NoError</m:ResponseCode></{tag}>";
						}
					}
					break;
			}
			return "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><m:" + operation.Name.LocalName + "Response xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><m:ResponseMessages>" + messages + "</m:ResponseMessages></m:" + operation.Name.LocalName + "Response></s:Body></s:Envelope>";
		}
	}
}
