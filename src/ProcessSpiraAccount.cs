/*
 * Imports mail from one configured email account into Spira. Each new message becomes either a
 * comment on an existing artifact, named by a bracketed token in the subject or a custom header,
 * or a new incident. Run connects to Spira, loads users and projects, and builds a mail client for
 * the server type. It then fetches messages and, for each one, filters it, resolves its target,
 * uploads attachments through processEmailAttachemnts and rewrites inline image references through
 * processMailTextForAttachments. IDs of imported messages go into a per-account list, which is
 * saved after the loop and before the client disconnects.
 */
using Branonor.KronoDesk.Service.Common;
using Branonor.KronoDesk.Service.Common.ApplicationClient;
using Branonor.KronoDesk.Service.Common.ApplicationClient.APIClasses;
using Branonor.KronoDesk.Service.Common.APIClasses;
using Branonor.KronoDesk.Service.Common.Email;
using Branonor.KronoDesk.Service.Common.Extensions;
using Branonor.KronoDesk.Service.Common.Settings;
using Branonor.KronoDesk.Service.Common.Settings.Enumerations;
using Microsoft.Win32;
using Rebex.Mail;
using Rebex.Mime.Headers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Branonor.KronoDesk.Service.Email.Service
{
	class ProcessSpiraAccount
	{
		/// <summary>
		/// Matches a two-letter code and a number in square brackets, separated by a colon, hyphen
		/// or whitespace. For example, "[IN:123]", "[rq-45]" and "[TK 7]" give type "IN"/"rq"/"TK"
		/// and id "123"/"45"/"7". IgnoreCase lets lowercase codes through; retrieveArtTypeAndId
		/// then upper-cases them.
		/// </summary>
		public static Regex rgxArtifactToken = new Regex(@"\[(?<type>[A-Z]{2})[\:\-\s](?<id>[0-9]+)\]", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
		/// <summary>
		/// The three fields are assigned only in the constructor and are read by Run and the
		/// helpers for account options, the Spira server and the filter settings.
		/// </summary>
		readonly Common.EmailServerAccountDetails mEmailAccount;
		readonly Common.WebApplicationDetails mApplServer;
		readonly SettingsStorage_300 mSettings;

		public ProcessSpiraAccount(Common.EmailServerAccountDetails emailAccount, Common.WebApplicationDetails applServer, SettingsStorage_300 servSettings)
		{
			mEmailAccount = emailAccount;
			mApplServer = applServer;
			mSettings = servSettings;
		}

		/// <summary>
		/// Process the email account and save to Spira based on configuration.
		/// </summary>
		public void Run()
		{
			EvtLogger.Enter();
			//create connection to service
			SpiraPlan spiraLink = new SpiraPlan(mApplServer);

			// The user list doubles as a connectivity check and as the lookup table for senders.
			// Null or empty aborts before any mail server is contacted.
			var users = spiraLink.Users_RetieveAll();
			if (users == null || users.Count == 0)
			{ //could not connect or retrieve
				EvtLogger.Error(null, "Could not retrieve users in Spira system. Verify configured Spira user is an administrator. Aborting.");
				return;
			}

			//open email client
			IMailServerClient client;
			// Picks the mail client from the configured server type. An unknown value leaves
			// client null, which aborts the run below.
			switch (mEmailAccount.ServerType)
			{
				case EmailServerTypeEnum.POP3:
					client = new POP3Client(mEmailAccount);
					break;

				case EmailServerTypeEnum.IMAP:
					client = new IMAPClient(mEmailAccount);
					break;

				case EmailServerTypeEnum.Google:
					client = new GoogleClient(mEmailAccount);
					break;

				case EmailServerTypeEnum.EWS:
					client = new EWSClient(mEmailAccount);
					break;

				default:
					client = null;
					break;
			}
			if (client == null)
			{ //unsupported account type.
				EvtLogger.Error(null, $"Email account '{mEmailAccount.AccountEmail}' has an unsupported server type configured. Correct configuration and try again. Aborting.");
				return;
			}

			//load up list of message IDs already processed
			List<string> procIds = FileUtils.ReadMessageIDsForAccount(mEmailAccount.AccountID.Value);

			//get all messages from server
			var msgs = client.GetNewMessages(procIds);

			//check if using parsing to identify product
			var projs = spiraLink.Project_Retrieve();

			// procIds is passed to GetNewMessages and grows as messages are imported. A message
			// that hits a continue or an exception before its ID is added is left out of the list
			// saved at the end.
			foreach (var msgPair in msgs)
			{
				var msg = msgPair.Value;
				string msgId = msgPair.Key;
				// Each message has its own try, so one failing message is logged and the loop
				// moves on to the next.
				try
				{
					// The message is handled only if it has at least one From address and no From
					// address equals the account address after lower-casing and trimming. A
					// message with no From address falls through to the warning at the end.
					EvtLogger.Info($"Processing message: {msgId}");
					//skip messages from the same account we're importing to... probably notifications.
					if (msg.From.Any() && !msg.From.Any(f => f.Address.ToLowerInvariant().Trim().Equals(mEmailAccount.AccountEmail.ToLowerInvariant().Trim())))
					{
						//check if the message passes the filter requirements
						(bool ok, string reason) = EmailUtils.DoesMessageClearFilters(msg, mSettings);
						// When the filters reject the message, the returned reason goes into the
						// not-imported summary.
						if (ok)
						{
							// These are sentinel values. -1 means no token was found, and artId is
							// set to 0 later when a token was found but rejected.
							Spira_ArtifactTypeEnum type = Spira_ArtifactTypeEnum.None;
							int artId = -1;
							int projId = -1;
							//Check if the Subject contains a Spira Token... if so, this will be an incident reply.
							if (rgxArtifactToken.IsMatch(msg.Subject))
							{
								var mtch = rgxArtifactToken.Match(msg.Subject);
								(type, artId) = retrieveArtTypeAndId(mtch.Groups["type"].Value, mtch.Groups["id"].Value);
							}
							// The custom header is consulted only when the subject gave no usable
							// token, so a subject token wins over the header.
							if (artId == -1 || type == Spira_ArtifactTypeEnum.None)
							{//See if there's a token in any of the headers.
								if (msg?.Headers["X-Branonor-Spira-Art"]?.Value != null)
								{
									if (rgxArtifactToken.IsMatch(msg?.Headers["X-Branonor-Spira-Art"]?.Value?.ToString()))
									{
										var mtch = rgxArtifactToken.Match(msg?.Headers["X-Branonor-Spira-Art"]?.Value?.ToString());
										(type, artId) = retrieveArtTypeAndId(mtch.Groups["type"].Value, mtch.Groups["id"].Value);
									}
								}
							}

							// Only a positively parsed artifact id is resolved to its project.
							if (artId > 0 && type != Spira_ArtifactTypeEnum.None)
							{
								try
								{
									projId = spiraLink.System_GetProjectIdForArtifact(type, artId);
									// A project id above zero is still rejected if it is absent
									// from projs, the projects visible to the configured user.
									// Setting artId to 0 while type stays set sends the message to
									// the final warning branch, not to incident creation.
									if (projId > 0)
									{
										if (!projs.Any(p => p.ProjectId == projId))
										{
											EvtLogger.Info($"Message '{msgId}' contains information for a project that the configured Spira user does not have access to. Skipping. {{1}}");
											artId = 0;
										}
									}
									else
									{
										EvtLogger.Info($"Message '{msgId}' contains information for a project (ID #{projId}) that the configured Spira user does not have access to. Skipping. {{2}}");
										artId = 0;
									}
								}
								catch (Exception ex2)
								{
									// A lookup failure is treated like an inaccessible project.
									// artId becomes 0 and the message is skipped.
									EvtLogger.Error(ex2, $"Message '{msgId}' - while trying to retrieve project number from artifact. Skipping.");
									artId = 0;
								}
							}

							// This is the comment path, taken only when the artifact and its
							// project were both resolved.
							if (projId > 0 && artId > 0 && type != Spira_ArtifactTypeEnum.None)
							{
								//find sender in Spira
								var usr = users.Where(su => su.EmailAddress.ToLowerInvariant() == msg.From.FirstOrDefault().Address.ToLowerInvariant()).FirstOrDefault();
								// The sender is matched case-insensitively on the first From
								// address only. Senders with no Spira account are not imported.
								if (usr != null)
								{
									//make sure artifact exists before adding comment
									bool artExists = false;
									try
									{
										artExists = spiraLink.Artifact_DoesExist(type, projId, artId);
									}
									catch (Exception ex)
									{
										EvtLogger.Error(ex, $"Exception while checking if {type} #{artId} existed in Product #{projId}.");
										// This continue skips the message without adding its ID,
										// so the ID is not in the saved list.
										continue;
									}
									if (!artExists)
									{
										EvtLogger.Error(null, $"Artifact {type} #{artId} did not exist in Product #{projId}.");
										continue;
									}
									// Attachments are uploaded before the text is built because
									// the returned mapping supplies the attachment ids used to
									// rewrite inline image references.
									try
									{
										//get and store attachments
										var attachmentMaps = processEmailAttachemnts(msg, spiraLink, (int)usr.UserId, projId, artId, type);

										string fullText = processMailTextForAttachments(EmailUtils.GetTextFromEMail(msg, true), projId, attachmentMaps, mApplServer);

										//must make a comment for the specified artifact.
										Spira_RemoteComment cmnt = new Spira_RemoteComment()
										{
											ArtifactId = artId,
											CreationDate = DateTime.UtcNow,
											UserId = usr.UserId,
											Text = fullText, //body
										};

										cmnt = spiraLink.Artifact_CreateComment(cmnt, projId, type);

										// The raw email is stored as a separate document only
										// after the comment was created successfully.
										if (mEmailAccount.SaveRawEmailAsAttachment)
										{
											//Save raw body as attachment
											var att = Spira_RemoteDocument.GenerateFromMessage(msg, projId, artId, type, usr.UserId);
											att = spiraLink.Document_Add(att);
											EvtLogger.Info($"Message '{msgId}' saved as attachment #{att.AttachmentId} and added to artifact {type} #{artId}.");
										}
									}
									catch (Exception ex)
									{
										EvtLogger.Error(ex, $"While trying to save message '{msgId}' as a new comment.");
										// A failure in upload or comment creation skips the ID
										// recording below.
										continue;
									}

									// The ID is added before the delete is attempted, so a failed
									// delete still leaves the message marked as processed.
									try
									{
										//Save message ID and check if need to delete from server
										procIds.Add(msgId);
										if (mEmailAccount.RemoveFromServer)
										{
											client.DeleteMessage(msgId);
										}
									}
									catch (Exception ex)
									{
										EvtLogger.Error(ex, $"Trying to delete message '{msgId}' from server.");
										continue;
									}
								}
								else
								{
									EvtLogger.Info($"Message '{msgId}' was sent from a user not a mamber of the specified project. Not importing unknown users.");
								}
							}
							else if (type == Spira_ArtifactTypeEnum.None)
							{
								//Not an Incident, need to check all ids.
								var usr = users.Where(su => su.EmailAddress.ToLowerInvariant() == msg.From.FirstOrDefault().Address.ToLowerInvariant()).FirstOrDefault();
								if (usr != null)
								{
									// The new incident starts in the account's configured product.
									// The description is extracted with the flag false, unlike the
									// comment text.
									Spira_RemoteIncident inc = new Spira_RemoteIncident
									{
										//new Incident
										IncidentId = 0,
										CreationDate = DateTime.UtcNow,
										Description = EmailUtils.GetTextFromEMail(msg, false),
										Name = msg.Subject,
										OpenerId = usr.UserId,
										ProjectId = mEmailAccount.ProductId.Value,
										LastUpdateDate = DateTime.UtcNow,
										ConcurrencyDate = DateTime.UtcNow,
									};
									// With regex matching on, a "PR" token is searched first in
									// the subject, then the HTML body, then the text body. The
									// first hit decides the project, but only if the project is in
									// projs.
									if (mEmailAccount.UseRegexToMatch)
									{
										//Might be a project name we can replace it with
										var mtch = Global.ARTIFACT_REGEX.Matches(msg.Subject).Cast<Match>().FirstOrDefault(m => m.Groups["type"].Value.Equals("PR"));
										if (mtch == null)
											mtch = Global.ARTIFACT_REGEX.Matches(msg.BodyHtml).Cast<Match>().FirstOrDefault(m => m.Groups["type"].Value.Equals("PR"));
										if (mtch == null)
											mtch = Global.ARTIFACT_REGEX.Matches(msg.BodyText).Cast<Match>().FirstOrDefault(m => m.Groups["type"].Value.Equals("PR"));
										if (mtch != null)
										{//got a match
											int projNum;
											if (int.TryParse(mtch.Groups["id"].Value, out projNum))
											{
												//cool, lets see if this is in the list
												var proj = projs.FirstOrDefault(prd => prd.ProjectId == projNum);
												if (proj == null)
												{
													EvtLogger.Info($"Message '{msgId}' contained token for project #{projNum} but project was inaccessible. Using default.");
												}
												else
												{
													inc.ProjectId = proj.ProjectId.Value;
												}
											}
										}

										// Name matching runs only while ProjectId is still 0, that
										// is, when the configured product is 0 and no accessible
										// PR token was found.
										if (inc.ProjectId == 0)
										{
											foreach (var proj in projs)
											{
												// Regex.Escape makes characters in the project name
												// literal, and \b requires whole-word boundaries.
												// For example, a project "Mobile App" matches
												// "mobile app crashes" but not "MobileApp". The
												// first project in projs that matches wins.
												Regex prjRegex = new Regex(@"\b" + Regex.Escape(proj.Name) + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
												if (prjRegex.IsMatch(inc.Description) || prjRegex.IsMatch(inc.Name))
												{
													inc.ProjectId = proj.ProjectId.Value;
													EvtLogger.Info($"Message '{msgId}' changed to Product '{proj.Name}' due to having Product name in Subject or Description.");
													break;
												}
											}
										}
									}
									try
									{
										// The incident is re-read after creation, using the
										// returned ProjectId and IncidentId, and the rest of this
										// branch works on that copy.
										inc = spiraLink.Incident_Create(inc);
										inc = spiraLink.Incident_Retrieve(inc.ProjectId, inc.IncidentId.Value);
										if (inc.IncidentId.HasValue)
										{
											try
											{
												//get and store attachments
												var attachmentMaps = processEmailAttachemnts(msg, spiraLink, (int)usr.UserId, inc.ProjectId, inc.IncidentId.Value, Common.ApplicationClient.APIClasses.Spira_ArtifactTypeEnum.Incident);

												// The description stored on the incident is
												// rewritten so that inline image references point at
												// the uploaded attachments.
												string fullText = processMailTextForAttachments(inc.Description, inc.ProjectId, attachmentMaps, mApplServer);
												// A failed update only logs a warning. The incident
												// already exists, so processing continues.
												try
												{
													inc.Description = fullText;
													spiraLink.Incident_Update(inc);
												}
												catch (Exception updateEx)
												{
													EvtLogger.Warning(updateEx, $"Could not update the description for Incident #{inc.IncidentId}.");
												}
											}
											catch (Exception ex)
											{
												EvtLogger.Error(ex, $"Saving attachment for message '{msgId}'.");
											}

											// This runs even if the attachment step above failed,
											// because that failure is caught and only logged.
											if (mEmailAccount.SaveRawEmailAsAttachment)
											{
												//Save raw body as attachment
												var att = Spira_RemoteDocument.GenerateFromMessage(msg, inc.ProjectId, inc.IncidentId.Value, Common.ApplicationClient.APIClasses.Spira_ArtifactTypeEnum.Incident, usr.UserId);
												att = spiraLink.Document_Add(att);
												EvtLogger.Info($"Message '{msgId}' saved as attachment #{att.AttachmentId} and added to artifact Incident #{inc.IncidentId}.");
											}

											try
											{
												//Save message ID and check if need to delete from server
												procIds.Add(msgId);
												if (mEmailAccount.RemoveFromServer)
												{
													client.DeleteMessage(msgId);
												}
											}
											catch (Exception ex)
											{
												EvtLogger.Error(ex, $"Trying to delete message '{msgId}' from server.");
											}
										}
										else
										{
											EvtLogger.Warning(null, $"Could not create new incident in Spira for message '{msgId}'.");
										}
									}
									catch (Exception ex)
									{
										EvtLogger.Error(ex, $"While trying to save message '{msgId}' as an incident.");
										// A failure in create or retrieve skips recording the ID,
										// so the message is not in the saved list.
										continue;
									}
								}
								else
								{
									EvtLogger.Warning(null, EmailUtils.MessageNoImportSummary(msg, msgId, "The user that the email was from did not have an accessible account in Spira."));
								}
							}
							else
							{
								// Reached when a token type was recognised but the artifact could
								// not be used. Nothing is created in this case.
								EvtLogger.Warning(null, EmailUtils.MessageNoImportSummary(msg, msgId, $"No existing artifact token found, and can not create type of '{type}'."));
							}
						}
						else
						{
							EvtLogger.Warning(null, EmailUtils.MessageNoImportSummary(msg, msgId, reason));
						}
					}
					else
					{
						EvtLogger.Warning(null, EmailUtils.MessageNoImportSummary(msg, msgId, "Email's 'From' address same as importing account or was blank."));
					}
				}
				catch (Exception ex)
				{
					EvtLogger.Error(ex, $"While importing message '{msgId}'.");
				}
			}

			//save processed id list
			FileUtils.SaveMessageIDsForAccount((int)mEmailAccount.AccountID, procIds);

			// The ID list is saved before the disconnect, so a failing disconnect does not lose
			// the record of imported messages.
			try
			{
				//disconnect from all
				client.Disconnect();
			}
			catch (Exception ex)
			{
				EvtLogger.Error(ex, "Trying to close connections.");
			}
			EvtLogger.Exit();
		}

		(Spira_ArtifactTypeEnum type, int artId) retrieveArtTypeAndId(string strType, string strId)
		{
			EvtLogger.Enter();
			// Maps the token code to an artifact type, ignoring case and surrounding spaces. For
			// example, "tc" becomes TestCase, and any unlisted code such as "XX" becomes None.
			Spira_ArtifactTypeEnum type = strType.ToUpperInvariant().Trim() switch
			{
				"RQ" => Spira_ArtifactTypeEnum.Requirement,
				"TC" => Spira_ArtifactTypeEnum.TestCase,
				"IN" => Spira_ArtifactTypeEnum.Incident,
				"RL" => Spira_ArtifactTypeEnum.Release,
				"TK" => Spira_ArtifactTypeEnum.Task,
				"TX" => Spira_ArtifactTypeEnum.TestSet,
				"PR" => Spira_ArtifactTypeEnum.Project,
				_ => Spira_ArtifactTypeEnum.None,
			};

			// The regex captures only digits, so parsing fails only on overflow. For example,
			// "99999999999" returns (None, -1) and the token is ignored.
			if (!int.TryParse(strId, out int artId))
			{
				artId = -1;
				type = Spira_ArtifactTypeEnum.None;
			}
			EvtLogger.Exit();
			return (type, artId);
		}

		/// <summary>
		/// Get attachments from message and submit them to artifact as attachments, returning mapping
		/// </summary>
		/// <param name="message">The email to retrieve attachments from</param>
		/// <param name="spiraClient">Client to send attachments to</param>
		/// <param name="authorId">Author of the comment/artifact, for attachment info</param>
		/// <param name="projectId">Project that the attachment is going to go in</param>
		/// <param name="artifactId">Artifact id that the attachment will be linked to</param>
		/// <param name="artifactType">Artifact type ID to link to</param>
		List<AttachmentMapping> processEmailAttachemnts(MailMessage message, SpiraPlan spiraClient, int authorId, int projectId, int artifactId, Spira_ArtifactTypeEnum artifactType = Spira_ArtifactTypeEnum.Incident)
		{
			EvtLogger.Enter();
			// Attachments and then inline resources are each uploaded as a separate document
			// linked to the given artifact. A failing item is logged and left out of the mapping,
			// so the returned list may be shorter than the message's parts.
			List<AttachmentMapping> mapping = new List<AttachmentMapping>();
			//Get attachments
			foreach (var attach in message.Attachments)
			{
				try
				{
					byte[] attachBa = null;
					// The whole content is buffered in memory so that both the byte array and its
					// length can be sent in one document.
					using (var ms = new MemoryStream())
					using (var content = attach.GetContentStream())
					{
						content.CopyTo(ms);
						attachBa = ms.ToArray();
					}
					Spira_RemoteDocument spiraAttach = new Spira_RemoteDocument()
					{
						AttachmentTypeId = 1,
						AuthorId = authorId,
						FilenameOrUrl = attach.FileName,
						UploadDate = message.ReceivedDate.UniversalTime,
						EditedDate = DateTime.UtcNow,
						Size = attachBa.Length,
						ProjectId = projectId,
						BinaryData = attachBa,
						AttachedArtifacts = new List<Spira_RemoteLinkedArtifact>(1)
						{
							new Spira_RemoteLinkedArtifact ()
							{
								ArtifactId = artifactId,
								ArtifactTypeId = (int)artifactType,
								Name = attach.FileName,
								LastUpdateDate = DateTime.UtcNow
							}
						}
					};
					var att = spiraClient.Document_Add(spiraAttach);
					// Each entry records both the file name and the content id, because
					// processMailTextForAttachments matches body references against either one.
					mapping.Add(new AttachmentMapping()
					{
						AttachmentId = (int)att.AttachmentId,
						Filename = attach.FileName,
						DisplayName = attach.ContentId.Id
					});
					EvtLogger.Info($"Attachment #{att.AttachmentId} created from file '{attach.FileName}' for artifact {artifactType} #:{artifactId}.");
				}
				catch (Exception ex)
				{
					EvtLogger.Error(ex, $"While saving attachment {attach.FileName}.");
				}
			}
			//Get inline resources
			foreach (var res in message.Resources)
			{
				try
				{
					// Inline resources, which HTML bodies reference by content id, are uploaded
					// the same way as regular attachments.
					byte[] attachBa = null;
					using (var ms = new MemoryStream())
					using (var content = res.GetContentStream())
					{
						content.CopyTo(ms);
						attachBa = ms.ToArray();
					}
					Spira_RemoteDocument spiraAttach = new Spira_RemoteDocument()
					{
						AttachmentTypeId = 1,
						AuthorId = authorId,
						FilenameOrUrl = res.FileName,
						UploadDate = message.ReceivedDate.UniversalTime,
						EditedDate = DateTime.UtcNow,
						Size = attachBa.Length,
						ProjectId = projectId,
						BinaryData = attachBa,
						AttachedArtifacts = new List<Spira_RemoteLinkedArtifact>(1)
						{
							new Spira_RemoteLinkedArtifact ()
							{
								ArtifactId = artifactId,
								ArtifactTypeId = (int)artifactType,
								Name = res.FileName,
								LastUpdateDate = DateTime.UtcNow
							}
						}
					};
					var att = spiraClient.Document_Add(spiraAttach);
					mapping.Add(new AttachmentMapping()
					{
						AttachmentId = (int)att.AttachmentId,
						Filename = res.FileName,
						DisplayName = res.ContentId.Id
					});
					EvtLogger.Info($"Attachment #{att.AttachmentId} created from file '{res.FileName}' for artifact {artifactType} #:{artifactId}.");
				}
				catch (Exception ex)
				{
					EvtLogger.Error(ex, $"While saving attachment {res.FileName}.");
				}
			}
			EvtLogger.Exit();
			return mapping;
		}

		/// <summary>
		/// This will process a message body for inline attachement images and convert the cid inline references to 'raw'
		/// inline images stored in Spira.
		/// </summary>
		string processMailTextForAttachments(string messageText, int projectId, List<AttachmentMapping> attachments, Common.WebApplicationDetails spiraInfo)
		{
			EvtLogger.Enter();

			// Matches are found in the original messageText, and the replacements are applied
			// cumulatively to returnText.
			string returnText = messageText;

			string remoteAttachmentUrl = "";
			try
			{
				// Builds the project's attachment base URL, and "/{AttachmentId}.aspx" is appended
				// to it. For example, project 5 and attachment 12 give ".../5/Attachment/12.aspx".
				remoteAttachmentUrl = spiraInfo.ServerAppUrl.JoinUriSegments($"{projectId}/Attachment");
			}
			catch (Exception ex)
			{
				EvtLogger.Error(ex, "Trying to decode Spira server URL. Will not process attachments in message text.");
			}

			// If the URL could not be built, the text is returned unchanged.
			if (!string.IsNullOrEmpty(remoteAttachmentUrl))
			{
				//Replace inline embedded inline images
				foreach (Match match in Global.INLINE_IMAGE_REGEX1.Matches(messageText))
				{
					// The image name must equal a mapping's file name or content id exactly, with
					// case counting. Only a single match is replaced. Zero or several matches are
					// logged and the reference is left as it is.
					var attMatches = attachments.Where(at => at.Filename.Equals(match.Groups["imagename"].Value) || at.DisplayName.Equals(match.Groups["imagename"].Value));
					if (attMatches.Count() == 1)
					{
						var att = attMatches.Single();
						var url = $"{remoteAttachmentUrl}/{att.AttachmentId}.aspx";
						// The whole matched fragment is replaced by a plain img tag.
						// string.Replace changes every occurrence of that fragment in the text.
						returnText = returnText.Replace(match.Value, $"<img src=\"{url}\">");
					}
					else if (attMatches.Count() > 1)
					{
						EvtLogger.Warning(null, $"Message had more than one reference to an inline attachemnt ('{match.Groups[0].Value}').");
					}
					else if (attMatches.Count() == 0)
					{
						EvtLogger.Warning(null, $"Message had a reference to an inline attachemnt ('{match.Groups[0].Value}') that did not exist.");
					}
				}

				//Replace plain inline embedded inline images (without src)
				foreach (Match match in Global.INLINE_IMAGE_REGEX2.Matches(messageText))
				{
					// Here the captured name carries a "cid:" prefix, so each mapping name is
					// prefixed before comparing. Only the captured value is swapped for the URL,
					// and the rest of the matched markup is kept.
					var attMatches = attachments.Where(at => ("cid:" + at.Filename).Equals(match.Groups["imagename"].Value) || ("cid:" + at.DisplayName).Equals(match.Groups["imagename"].Value));
					if (attMatches.Count() == 1)
					{
						var att = attMatches.Single();
						var url = $"{remoteAttachmentUrl}/{att.AttachmentId}.aspx";
						returnText = returnText.Replace(match.Groups["imagename"].Value, url);
					}
					else if (attMatches.Count() > 1)
					{
						EvtLogger.Warning(null, $"Message had more than one reference to an inline attachemnt ('{match.Groups[0].Value}').");
					}
					else if (attMatches.Count() == 0)
					{
						EvtLogger.Warning(null, $"Message had a reference to an inline attachemnt ('{match.Groups[0].Value}') that did not exist.");
					}
				}
			}
			EvtLogger.Exit();
			return returnText;
		}
	}
}
