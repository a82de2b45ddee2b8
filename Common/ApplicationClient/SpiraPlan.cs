/*
 * Each method is one REST call below the application's URL, made through
 * ApplicationClientBase.call, so a 404 answer comes back as the type's default: null for records
 * and lists, 0 for the project id and false for the existence check. Users_RetieveAll is the only
 * one that also turns every other WebException into null.
 */
using Branonor.KronoDesk.Service.Common.ApplicationClient.APIClasses;
using System.Collections.Generic;
using System.Net;

namespace Branonor.KronoDesk.Service.Common.ApplicationClient
{
	/// <summary>
	/// Client of a Spira application's API.
	/// </summary>
	public class SpiraPlan : ApplicationClientBase
	{
		public SpiraPlan(WebApplicationDetails server) : base(server) { }

		/// <summary>
		/// All users; null where the application cannot be reached or refuses the login.
		/// </summary>
		public List<Spira_RemoteUser> Users_RetieveAll()
		{
			// Other failures, such as a refused connection or a 401, would throw out of call; here
			// they end as null too, though an answer that is not valid JSON still throws.
			try
			{
				return call<List<Spira_RemoteUser>>("GET", "users");
			}
			catch (WebException)
			{
				return null;
			}
		}

		public List<Spira_RemoteProject> Project_Retrieve() => call<List<Spira_RemoteProject>>("GET", "projects");

		/// <summary>
		/// The project that holds the artifact; 0 where there is no such artifact.
		/// </summary>
		public int System_GetProjectIdForArtifact(Spira_ArtifactTypeEnum type, int artifactId) => call<int>("GET", $"artifacts/{type}/{artifactId}/project");

		/// <summary>
		/// Both a 404 and an answer of false give false, so the caller cannot tell them apart.
		/// </summary>
		public bool Artifact_DoesExist(Spira_ArtifactTypeEnum type, int projectId, int artifactId) => call<bool>("GET", $"projects/{projectId}/artifacts/{type}/{artifactId}");

		public Spira_RemoteComment Artifact_CreateComment(Spira_RemoteComment comment, int projectId, Spira_ArtifactTypeEnum type) => call<Spira_RemoteComment>("POST", $"projects/{projectId}/artifacts/{type}/{comment.ArtifactId}/comments", comment);

		public Spira_RemoteDocument Document_Add(Spira_RemoteDocument document) => call<Spira_RemoteDocument>("POST", $"projects/{document.ProjectId}/documents", document);

		public Spira_RemoteIncident Incident_Create(Spira_RemoteIncident incident) => call<Spira_RemoteIncident>("POST", $"projects/{incident.ProjectId}/incidents", incident);

		public Spira_RemoteIncident Incident_Retrieve(int projectId, int incidentId) => call<Spira_RemoteIncident>("GET", $"projects/{projectId}/incidents/{incidentId}");

		/// <summary>
		/// The answer is dropped, and a 404 ends quietly with no error.
		/// </summary>
		public void Incident_Update(Spira_RemoteIncident incident) => call<object>("PUT", $"projects/{incident.ProjectId}/incidents/{incident.IncidentId}", incident);
	}
}
