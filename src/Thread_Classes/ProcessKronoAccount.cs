using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Security;

using Branonor.KronoDesk.Service.Common;
using Branonor.KronoDesk.Service.Common.APIClasses;
using Branonor.KronoDesk.Service.Common.ApplicationClient;
using Branonor.KronoDesk.Service.Common.Email;
using Branonor.KronoDesk.Service.Common.Extensions;
using Branonor.KronoDesk.Service.Common.ApplicationClient.APIClasses;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Branonor.KronoDesk.Service.Common.Settings.Enumerations;

namespace Branonor.KronoDesk.Service.Email.Service.Thread_Classes
{
    /// <summary>
    /// Performs the work of contacting the mail server and the KronoDesk server to process created messages
    /// </summary>
    internal class ProcessKronoAccount
    {
        private readonly EmailServerAccountDetails mEmailAccount;
        private readonly WebApplicationDetails mApplServer;
        private readonly SettingsStorage_300 mSettings;

        public ProcessKronoAccount(
            EmailServerAccountDetails emailAccount,
            WebApplicationDetails applServer,
            SettingsStorage_300 servSettings
        ) {
            mEmailAccount = emailAccount;
            mApplServer = applServer;
            mSettings = servSettings;
        }

        public void Run()
        {
            // Steps run in a fixed order: product list, blocked addresses, mail client, then
            // messages. The known-ID list is written back only after every message has been tried.
            EvtLogger.Enter();

            //KronoApi client to use
            Kronodesk service = new Kronodesk(mApplServer);

            //Get a list of the products for the specified KronoDesk server, used for ID mapping perposes (ticket -> product)
            List<Krono_RemoteProduct> products = service.Products_Retrieve();

            IMailServerClient emailServer;
            List<string> knownMessageIds;
            Dictionary<string, MailMessage> newMessages;

            //get a list of the blocked emails for the specified application server
            List<string> blockedEmails = service.System_BlockedEmails();

            //Get a list of system seperators
            service.System_Seperators();

            //Connect to mail server
            switch (mEmailAccount.ServerType)
            {
                // Only these four server types get a client. Any other value leaves emailServer
                // null, and the run stops before reading or saving the known message IDs.
                case EmailServerTypeEnum.POP3:
                    emailServer = new POP3Client(mEmailAccount);
                    break;
                case EmailServerTypeEnum.IMAP:
                    emailServer = new IMAPClient(mEmailAccount);
                    break;
                case EmailServerTypeEnum.Google:
                    emailServer = new GoogleClient(mEmailAccount);
                    break;
                case EmailServerTypeEnum.EWS:
                    emailServer = new EWSClient(mEmailAccount);
                    break;
                default:
                    emailServer = null;
                    break;
            }

            //If we were unable to find server type, log error and abort, other wise process messages
            if (emailServer == null)
            {
                EvtLogger.Error(null, "Email account '" + mEmailAccount.AccountEmail + "' has an unsupported server type configured. Correct configuration and try again. Aborting.");
                return;
            }
            else
            {
                //Get the known messages that we've already looked at.
                knownMessageIds = FileUtils.ReadMessageIDsForAccount(mEmailAccount.AccountID.Value);

                //Fetch all new emails
                newMessages = emailServer.GetNewMessages(knownMessageIds);

                //Log how many new messages we found
                EvtLogger.Info(String.Format("Account {0} has {1} messages to process!", mEmailAccount.AccountEmail, newMessages.Count));

                //Process each new message with the KronoDesk API.
                foreach (KeyValuePair<string, MailMessage> newMessage in newMessages)
                {
                    // The key is the server-side message UID. The same value is stored in the
                    // known-ID list and passed to DeleteMessage.
                    MailMessage message = newMessage.Value;
                    string messageUID = newMessage.Key;

                    // Each message has its own try block, so one failure does not stop the rest of
                    // the batch. A message that throws is never added to knownMessageIds, so the
                    // next run picks it up again.
                    try
                    {
                        //Log this message
                        EvtLogger.Info("Processing message: " + messageUID);

                        //Ignore the messages from our recieving email
                        if (message.From.Any() && !message.From.Any(f => f.Address.ToLowerInvariant().Trim().Equals(mEmailAccount.AccountEmail.ToLowerInvariant().Trim())))
                        {
                            //See if the message passes the filters set in the account proerties, as well as not being set as a block email
                            //If it passes, the bool is set to pass, else the filter that dropped the mail
                            var (passed, droppedFilter) = EmailUtils.DoesMessageClearFilters(message, mSettings, blockedEmails);
                            // A message that fails the filters or is blocked is only logged. It is
                            // not added to the known IDs, so it will be fetched and logged again
                            // on every run.
                            if (passed)
                            {
                                // Only the note paths below set this to false. The new-ticket path
                                // leaves the message through continue when it fails.
                                bool successfullyImported = true;
                                long? newTicketID = null;
                                //Check the subject line for '[TK:177]' notation, refers to a ticket and artifact ID by default
                                var matchingArtifactsSubject = getMatchingArtifactsFromMessage(message, products, mEmailAccount.UseRegexToMatch);
                                // Header matches come first in this list, then subject, then body.
                                // The first ticket entry found therefore comes from the most
                                // specific source.
                                if (matchingArtifactsSubject.Count > 0)
                                {
                                    //If there are any, check and see if we match a ticket - TK
                                    var ticket = matchingArtifactsSubject.FirstOrDefault(f => f.Item1 == Krono_ArtifactTypeEnum.Ticket);

                                    //Yes, we matched a ticket - set ticket ID
                                    if (ticket.Item1 == Krono_ArtifactTypeEnum.Ticket)
                                    {
                                        // FirstOrDefault on a tuple list returns a default tuple,
                                        // never null. That is why the artifact type is compared
                                        // rather than tested for null.
                                        newTicketID = ticket.Item2;
                                    }
                                }

                                //Search accounts for user
                                Krono_RemoteUser user = service.Users_RetrieveByEmail(message.From.First().Address);

                                //Get any CCs - Add them to the ticket_emails table, but do not create any users, ect
                                List<string> ccs = null;
                                // CC addresses are de-duplicated with Distinct, which compares
                                // case-sensitively. They are only used when a new ticket is
                                // created.
                                if (message.CC != null && message.CC.Count > 0)
                                {
                                    ccs = message.CC.Select(f => f.Address).Distinct().ToList();
                                }

                                //If an artifact ID is found please add as note to artifact.
                                //We're also checking to see if the user is on the CC list and not the sender. If they are on the CC Then we're going to add a normal ticket update.
                                Krono_RemoteTicket ticketRetrieved = newTicketID.HasValue ? service.Ticket_Retrieve(newTicketID.Value) : null;
                                // If a ticket ID was parsed but the ticket cannot be retrieved,
                                // the message falls through to the new-ticket path, as if no ID
                                // had been found.
                                if (newTicketID.HasValue && ticketRetrieved != null)
                                {
                                    try
                                    {
                                        // Only a reply from the ticket's opener becomes a regular
                                        // note with its text and attachments. Every other sender,
                                        // known user or not, gets a summary note instead.
                                        if (user != null && user.UserId == ticketRetrieved.OpenerId)
                                        {
                                            Krono_RemoteTicketNote ticketNote = null;
                                            // Attachments are uploaded before the note is created
                                            // so their new IDs can be written into the note text
                                            // as links.
                                            try
                                            {
                                                //Parse all attachemnts and save
                                                List<AttachmentMapping> mappings = processEmailAttachemnts(message, service, Convert.ToInt32(user.UserId.Value), Convert.ToInt32(newTicketID.Value));

                                                //Process message for attachments
                                                string msgText = processMailTextForAttachments(message.GetTextFromEMail(), mappings, mApplServer);

                                                //Create ticket file, add, recieve back
                                                ticketNote = new Krono_RemoteTicketNote(){
                                                        CreationDate = DateTime.UtcNow,
                                                        AuthorId = user.UserId,
                                                        TicketId = newTicketID.Value,
                                                        Text = msgText
                                                };

                                                //Save raw email as attachment
                                                if (mEmailAccount.SaveRawEmailAsAttachment)
                                                {
                                                    // This stores the whole raw email as a document on
                                                    // the ticket, in addition to its individual
                                                    // attachments.
                                                    Krono_RemoteDocument attachment = Krono_RemoteDocument.GenerateFromMessage(message, newTicketID.Value);
                                                    attachment = service.Document_AddToTicket(attachment);
                                                    EvtLogger.Info(String.Format("Message '{0}' saved as attachment #{1} and added to Ticket #{2}.", messageUID, attachment.AttachmentId, ticketNote.TicketId));
                                                }

                                                // Replaces the local note with the server's copy so
                                                // that NoteId can be logged.
                                                ticketNote = service.Ticket_AddNote(ticketNote);
                                                EvtLogger.Info(String.Format("Note #{0} added to Ticket #{1} created from message '{2}'.", ticketNote.NoteId, ticketNote.TicketId, messageUID));
                                            }
                                            catch (Exception ex)
                                            {
                                                EvtLogger.Warning(ex, "Error adding note to message. Going to add it as a third-party." + Environment.NewLine + "Error: " + ex.Message);
                                                // The message stays unmarked and on the server, so
                                                // the whole note path is tried again on the next
                                                // run.
                                                successfullyImported = false;
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                string linkText = "";
                                                string linkLog = "";

                                                // The link and the log text stay empty unless this
                                                // setting is on. Later steps use an empty link to
                                                // choose the "not imported" wording.
                                                if (mEmailAccount.Save3rdPartyAsAttachment)
                                                {
                                                    Krono_RemoteDocument attachment = Krono_RemoteDocument.GenerateFromMessage(message, newTicketID.Value);
                                                    attachment = service.Document_AddToTicket(attachment);

                                                    // Points at the attachment's page on the KronoDesk
                                                    // server and shows the stored file name as the link
                                                    // text.
                                                    linkText = "<a href=\"" + mApplServer.ServerAppUrl.JoinUriSegments("Attachment\\{0}.aspx".Fmt(attachment.AttachmentId)) + "\">" + attachment.FilenameOrUrl + "</a>";
                                                    linkLog = "Email message saved as Attachment #{0} to Ticket.".Fmt(attachment.AttachmentId);
                                                }
                                                //Create a note, add the message as an attachment, add it, done.
                                                string emailSummary = EmailUtils.MessageNoImportSummary(message, messageUID, null);

                                                //Create our comment text
                                                string outgoingTicketNoteComment = "An email for this ticket was recieved from a third party, and was ";
                                                // The wording follows whether an attachment link was
                                                // produced, not the setting itself.
                                                outgoingTicketNoteComment += !string.IsNullOrWhiteSpace(linkText) ? "attached to this ticket." : "not imported.";
                                                outgoingTicketNoteComment += " Details:" + Environment.NewLine;
                                                // Without a link, only the summary is added. With a
                                                // link, the file name and summary are wrapped in a
                                                // pre block.
                                                outgoingTicketNoteComment += string.IsNullOrWhiteSpace(linkText) ? emailSummary ?? "" : "<pre>Filename: " + linkText + Environment.NewLine + emailSummary + "</pre>";

                                                // No AuthorId is set, because the sender is not the
                                                // ticket's opener.
                                                Krono_RemoteTicketNote ticketNote = new Krono_RemoteTicketNote(){
                                                        CreationDate = DateTime.UtcNow,
                                                        TicketId = newTicketID.Value,
                                                        Text = outgoingTicketNoteComment
                                                };

                                                // Runs after all parts are joined, so every line
                                                // break, including those inside the summary, shows
                                                // as an HTML break.
                                                ticketNote.Text = ticketNote.Text.Replace(Environment.NewLine, "<br />");

                                                //Add it
                                                ticketNote = service.Ticket_AddNote(ticketNote);
                                                // Trim drops the trailing space when linkLog is
                                                // empty. Fmt then fills {0} with the message UID;
                                                // the attachment number is already inside linkLog.
                                                EvtLogger.Info(("Message '{0}' from 3rd party replied to ticket, added details note to ticket. " + linkLog).Trim().Fmt(messageUID));
                                            }
                                            catch (Exception ex)
                                            {
                                                EvtLogger.Error(ex, "Error adding 3rd party email to ticket from message '{0}'".Fmt(messageUID));
                                                // Marking the message as not imported keeps it on
                                                // the server, so the next run retries it.
                                                successfullyImported = false;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        EvtLogger.Error(ex, "Error adding note to ticket from message '{0}'.".Fmt(messageUID));
                                        successfullyImported = false;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        //If no user found, create a temporary account
                                        if (user == null)
                                        {
                                            // The sender's address is used for both login and
                                            // email. The account is active but not approved. The
                                            // password and recovery answer are random and not kept
                                            // anywhere here.
                                            var newUser = new Krono_RemoteUserCreateInfo()
                                            {
                                                Active = true,
                                                Approved = false,
                                                EmailAddress = message.From.FirstOrDefault().Address,
                                                Login = message.From.FirstOrDefault().Address,
                                                Password = Membership.GeneratePassword(18, 2),
                                                PasswordAnswer = Guid.NewGuid().ToString(),
                                                PasswordQuestion = "Registration Code"
                                            };

                                            // The first and last name come from the From display
                                            // name, not from the address.
                                            var nameParsed = EmailUtils.GetFullNameFromAddress(message.From.FirstOrDefault().DisplayName);
                                            newUser.FirstName = nameParsed.Item1;
                                            newUser.LastName = nameParsed.Item2;

                                            // Only the login is cut down. For example, a
                                            // 60-character address keeps its first 49 characters
                                            // as login, while EmailAddress keeps all 60.
                                            if (newUser.Login.Length > 49) { newUser.Login = newUser.Login.Substring(0, 49); } //Limit to 49 characters so we don't go ober 50

                                            //Save the user
                                            user = service.User_Create(newUser);
                                            EvtLogger.Info("Temporary user '{0}' created, user ID#{1}.".Fmt(newUser.Login, user.UserId));
                                        }

                                        //Now create new Ticket and populate it
                                        Krono_RemoteTicket ticket = new Krono_RemoteTicket(){
                                            CreationDate = DateTime.UtcNow,
                                            LastUpdateDate = DateTime.UtcNow,
                                            AccessedDate = DateTime.UtcNow, //Order by creation date descending is defualt for spira.
                                            Name = message.GetCleanedSubjectLine(255),
                                            Description = message.GetTextFromEMail(false),
                                            OpenerId = user.UserId.Value,
                                            ProductId = mEmailAccount.ProductId.Value,
                                            CCList = ccs,
                                            SourceId = -2 //Set this as comming from a Raw Email.
                                        };

                                        //Handle when second match method returns an artifact match
                                        //Find type from artifacts, we know this one is a product
                                        var artifact = matchingArtifactsSubject.FirstOrDefault(find => find.Item1 == Krono_ArtifactTypeEnum.Product);
                                        // If no product artifact was found, the default tuple
                                        // gives 0. ProductId then changes only if some product
                                        // actually has ID 0.
                                        long artId = artifact.Item2;

                                        //Ensure that we match if this is a product, as we won't really know otherwise! Check list to see if its a match of any kind
                                        if (products.Any(p => p.ProductId == artId))
                                        {
                                            ticket.ProductId = Convert.ToInt32(artId); //THIS! why do you use a long for id of a product, but an int for identifying in API calls??!>? Pisses me off.
                                        }

                                        //Finally one last match for product from item from product.Token or product.Name
                                        if (mEmailAccount.UseRegexToMatch && ticket.ProductId < 1)
                                        {
                                            //by token
                                            foreach (Krono_RemoteProduct product in products)
                                            {
                                                // Contains is case-sensitive. Products are checked
                                                // in list order and the first hit wins; tokens are
                                                // tried before names.
                                                if (message.Subject.Contains(product.ProductToken) || message.BodyHtml.Contains(product.ProductToken) || message.BodyText.Contains(product.ProductToken))
                                                {
                                                    ticket.ProductId = product.ProductId;
                                                    break;
                                                }
                                            }

                                            //by product name
                                            if (ticket.ProductId < 1)
                                            {
                                                foreach (Krono_RemoteProduct product in products)
                                                {
                                                    if (message.Subject.Contains(product.Name) || message.BodyHtml.Contains(product.Name) || message.BodyText.Contains(product.Name))
                                                    {
                                                        ticket.ProductId = product.ProductId;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        //Save and get (must retrieve again so we get entire object - doesnt return all fields, forgetting some like OpenerId)
                                        ticket = service.Ticket_Create(ticket);
                                        ticket = service.Ticket_Retrieve(ticket.TicketId.Value);
                                        // From here on, newTicketID holds the created ticket's ID,
                                        // which is needed to attach files.
                                        newTicketID = ticket.TicketId;
                                        EvtLogger.Info("Ticket #{0} created from message '{1}'.".Fmt(ticket.TicketId, messageUID));

                                        //Parse all attachemnts and save
                                        var mappings = processEmailAttachemnts(message, service, Convert.ToInt32(user.UserId.Value), Convert.ToInt32(newTicketID.Value));

                                        //Process message for attachments
                                        var cleaned = processMailTextForAttachments(ticket.Description, mappings, mApplServer);
                                        // A failed description update is only logged. The ticket
                                        // still counts as imported, and the message is marked
                                        // seen.
                                        try
                                        {
                                            ticket.Description = cleaned;
                                            service.Ticket_Update(ticket);
                                        }
                                        catch (Exception ex)
                                        {
                                            EvtLogger.Warning(ex, "Could not update the description for attachments in Ticket #{0}.".Fmt(newTicketID));
                                        }

                                        //Save raw email as attachment
                                        if (mEmailAccount.SaveRawEmailAsAttachment)
                                        {
                                            Krono_RemoteDocument attachment = Krono_RemoteDocument.GenerateFromMessage(message, newTicketID.Value);
                                            attachment = service.Document_AddToTicket(attachment);
                                            EvtLogger.Info("Message '{0}' saved as attachment #{1} and added to Ticket #{2}.".Fmt(messageUID, attachment.AttachmentId, ticket.TicketId));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        EvtLogger.Error(ex, "Creating new ticket/user for message '{0}'".Fmt(messageUID));
                                        // This skips the known-ID update and the delete, so the
                                        // message is imported again on the next run.
                                        continue; //Skip marking as seen, delete
                                    }
                                }

                                //Remove from the mailbox if its been imported
                                if (successfullyImported)
                                {
                                    //First, mark as 'seen'.
                                    try
                                    {
                                        // The ID is added before the delete. If DeleteMessage
                                        // throws, the message is still recorded as seen and will
                                        // not be imported twice.
                                        knownMessageIds.Add(messageUID);

                                        //Now, if config value is set, delete emails
                                        if (mEmailAccount.RemoveFromServer)
                                        {
                                            emailServer.DeleteMessage(messageUID);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        EvtLogger.Error(ex, "Trying to delete message '{0}' from server.".Fmt(messageUID));
                                    }
                                }
                            }
                            else
                            {
                                //Message didnt pass filters, or was blocled by address, log the summary and move on.
                                EvtLogger.Warning(null, EmailUtils.MessageNoImportSummary(message, messageUID, droppedFilter));
                            }
                        }
                        else
                        {
                            //Sender was the same as the email server - drop
                            EvtLogger.Warning(null, EmailUtils.MessageNoImportSummary(message, messageUID, "Email's 'From' address same as importing account or was blank."));
                        }
                    }
                    catch (Exception ex)
                    {
                        EvtLogger.Error(ex, "While importing message '{0}'.".Fmt(messageUID));
                    }
                }

                //Save known message IDs back to disk
                FileUtils.SaveMessageIDsForAccount(mEmailAccount.AccountID.Value, knownMessageIds);
                // The known IDs are saved to disk before disconnecting, so a failing disconnect
                // cannot lose them.
                emailServer.Disconnect();
            }

            EvtLogger.Exit();
        }

        /// <summary>
        /// Returns any artifact values (TK, PR, IN,...ect) from anywhere in the messages text.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="products"></param>
        /// <param name="searchForProducts"></param>
        /// <returns></returns>
        private List<(Krono_ArtifactTypeEnum, long)> getMatchingArtifactsFromMessage(MailMessage message, List<Krono_RemoteProduct> products, bool searchForProducts)
        {
            // Results can contain duplicates, since the same token may appear in the header,
            // subject and body. Callers take the first entry of each type, so order matters.
            EvtLogger.Enter();

            //This function will return any artifact ID matches based upon artifact naming conventions
            List<(Krono_ArtifactTypeEnum, long)> artifacts = new List<(Krono_ArtifactTypeEnum, long)>();

            //Store any matches for tokens, we will convert them into artifact ID's type later on after this collection is complete
            List<(string, string)> tokenMatches = new List<(string, string)>();

            //1) Check header first, get linking info
            string headerValue = message?.Headers["X-Branonor-Krono-Art"]?.Value?.ToSafeString();
            // The custom header is read null-safely. A missing header or value simply skips this
            // source.
            if (!string.IsNullOrWhiteSpace(headerValue))
            {
                //There will be one or more matches of this form: [TK:IN123,PR12]
                if (Global.ARTIFACT_REGEX.IsMatch(headerValue))
                {
                    // Each match yields its named "type" and "id" groups. These are converted to
                    // artifact types after all three sources are collected.
                    MatchCollection matches = Global.ARTIFACT_REGEX.Matches(headerValue);
                    foreach (Match m in matches)
                    {
                        //Add to matches
                        tokenMatches.Add((m.Groups["type"].Value, m.Groups["id"].Value));
                    }
                }
            }

            //2) Search subject
            //There will be one or more matches of this form: [TK:IN123,PR12]
            if (Global.ARTIFACT_REGEX.IsMatch(message.Subject))
            {
                MatchCollection matches = Global.ARTIFACT_REGEX.Matches(message.Subject);
                foreach (Match m in matches)
                {
                    //Add to matches
                    tokenMatches.Add((m.Groups["type"].Value, m.Groups["id"].Value));
                }
            }

            //3) Finally check the text body of the email
            string messageText = "";
            // If both bodies exist, HTML comes first and plain text follows after a line break.
            // With only a text body, the string begins with a line break, which does not affect
            // matching.
            if (message.HasBodyHtml)
            {
                messageText = message.BodyHtml;
            }
            if (message.HasBodyText)
            {
                messageText += Environment.NewLine + message.BodyText;
            }

            //There will be one or more matches of this form: [TK:IN123,PR12]
            if (Global.ARTIFACT_REGEX.IsMatch(messageText))
            {
                // The body is searched last, so body matches come after header and subject matches
                // in the result.
                MatchCollection matches = Global.ARTIFACT_REGEX.Matches(messageText);
                foreach (Match m in matches)
                {
                    //Add to matches
                    tokenMatches.Add((m.Groups["type"].Value, m.Groups["id"].Value));
                }
            }

            //Now, process the matches, and get artifact enum
            foreach ((string token, string id) in tokenMatches)
            {
                //Find info
                Krono_ArtifactTypeEnum type = token switch
                {
                    "TK" => Krono_ArtifactTypeEnum.Ticket,
                    "PR" => Krono_ArtifactTypeEnum.Product,
                    _ => Krono_ArtifactTypeEnum.Undefiened,
                };

                //Handle
                if (type != Krono_ArtifactTypeEnum.Undefiened && int.TryParse(id, out int idParsed))
                {
                    artifacts.Add(new(type, idParsed));
                }
                else if (type == Krono_ArtifactTypeEnum.Undefiened)
                {
                    // Unknown token types are only logged and never added.
                    EvtLogger.Warning(null, "Artifact token type '{0}' not recognized for importing emails into KronoDesk.".Fmt(token));
                }
            }

            //Lastly, if account configured with 'Search for Prodcuts' setting, then search the message for product tokens and names.
            if (searchForProducts)
            {
                //By token first
                foreach (Krono_RemoteProduct product in products)
                {
                    // Product matching adds every product whose token or name appears, in this
                    // order: subject token, body token, subject name, body name. One product can
                    // appear several times.
                    if (message.Subject.Contains(product.ProductToken))
                    {
                        artifacts.Add(new(Krono_ArtifactTypeEnum.Product, product.ProductId));
                    }
                }
                foreach (Krono_RemoteProduct product in products)
                {
                    if (messageText.Contains(product.ProductToken))
                    {
                        artifacts.Add(new(Krono_ArtifactTypeEnum.Product, product.ProductId));
                    }
                }

                //Then name
                foreach (Krono_RemoteProduct product in products)
                {
                    if (message.Subject.Contains(product.Name))
                    {
                        artifacts.Add(new(Krono_ArtifactTypeEnum.Product, product.ProductId));
                    }
                }

                foreach (Krono_RemoteProduct product in products)
                {
                    if (messageText.Contains(product.Name))
                    {
                        artifacts.Add(new(Krono_ArtifactTypeEnum.Product, product.ProductId));
                    }
                }
            }

            //Finished
            EvtLogger.Exit();
            return artifacts;
        }

        /// <summary>
        /// Will attempt and retrieve a potnetial ticket ID.
        /// Expected Formats: TK-177, TK:177, <TK:177>
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private long? retrieveTicketId(string input)
        {
            EvtLogger.Enter();
            long? ticketID = null;

            //Trim off any other characters for format: '[TK:177]'
            input = input.Trim(new char[] { ' ', '[', ']', '<', '>', '\t', '\n', '\r' });

            //Split into name/ID
            string[] parts = input.Split(new char[] { '-', ':' });
            // Exactly one separator is required. "TK-177-2" gives three parts and returns null.
            if (parts.Count() == 2)
            {
                // The prefix is compared case-insensitively, so "tk:5" also gives 5.
                if (parts[0].ToUpperInvariant().Trim() == "TK")
                {
                    long id = -1;
                    if (long.TryParse(parts[1].Trim(), out id))
                    {
                        ticketID = id;
                    }
                }
            }

            EvtLogger.Exit();
            return ticketID;
        }

        /// <summary>
        /// Will parse and save attachments to KronoDesk, returning a mapping between the file name and KronoDesk ID
        /// </summary>
        /// <param name="message"></param>
        /// <param name="kronoClient"></param>
        private List<AttachmentMapping> processEmailAttachemnts(MailMessage message, Kronodesk kronoClient, int authorId, int artifactId)
        {
            EvtLogger.Enter();
            List<AttachmentMapping> attachmentIds = new List<AttachmentMapping>();

            // Each attachment is handled in its own try block. A failed upload is logged and left
            // out of the mapping, so inline references to it stay unchanged in the text.
            foreach (Attachment attachment in message.Attachments)
            {
                try
                {
                    //Parse attachment into krono remote model
                    byte[] bytes = null;
                    // The whole content is buffered in memory, because the document model needs
                    // both the byte count and the data array.
                    using (MemoryStream stream = new MemoryStream())
                    using (Stream content = attachment.GetContentStream())
                    {
                        content.CopyTo(stream);
                        bytes = stream.ToArray();
                    }

                    // UploadDate is the message's received time in UTC, not the time of the
                    // import.
                    var remote = new Krono_RemoteDocument()
                    {
                        AttachmentTypeId = 1,
                        AuthorId = authorId,
                        FilenameOrUrl = attachment.FileName,
                        UploadDate = message.ReceivedDate.UniversalTime,
                        Size = bytes.Length,
                        ArtifactId = artifactId,
                        ArtifactTypeId = (int)(Krono_ArtifactTypeEnum.Ticket),
                        BinaryData = bytes.Select(b => (int)b).ToArray() //that fucks my mind! why int[]
                    };

                    //Send to KronoDesk, get remote attachment ID returned
                    var remoteAttachment = kronoClient.Document_AddToTicket(remote);
                    // File name, display name and content ID are all kept, because inline
                    // references in the body may use any of the three.
                    attachmentIds.Add(new AttachmentMapping(){
                        AttachmentId = Convert.ToInt32(remoteAttachment.AttachmentId.Value),
                        Filename = attachment.FileName,
                        DisplayName = attachment.DisplayName,
                        EWSContentId = attachment?.ContentId?.Id //- only used for inline attachments with Exchange server.
                    });

                    //log
                    EvtLogger.Info(string.Format("Attachment #{0} created from file '{1}' for Ticket #{2}.", remoteAttachment.AttachmentId, attachment.FileName, artifactId));
                }
                catch (Exception ex)
                {
                    EvtLogger.Error(ex, "While saving attachment " + attachment.FileName + ".");
                }
            }

            //We must handle as well a 'LinkedResource', which contains resources that are referenceable in the mail body AND these will
            //not usually(ever?) show up in Message.Attachements, and will end in our server with the wrong content type.
            //For instance, any browser will basically attempt to view anything thats not html as something analogous - making it useless.
            //So we need to provide logic here to import these and handle them.
            //They should be only items that include images using this notation: '<img src="cid:image004.png@01CF47B1.934863F0">'
            //Large are '..gif001.gif@..' and inline are 'image002.png@..' with same extensions allowed
            foreach (LinkedResource lRes in message.Resources)
            {
                try
                {
                    //Parse attachment into krono remote model
                    byte[] bytes = null;
                    using (MemoryStream stream = new MemoryStream())
                    using (Stream content = lRes.GetContentStream())
                    {
                        content.CopyTo(stream);
                        bytes = stream.ToArray();
                    }

                    // Linked resources are uploaded the same way as attachments, bound to the same
                    // ticket and author.
                    var remote = new Krono_RemoteDocument()
                    {
                        AttachmentTypeId = 1,
                        AuthorId = authorId,
                        FilenameOrUrl = lRes.FileName,
                        UploadDate = message.ReceivedDate.UniversalTime,
                        Size = bytes.Length,
                        ArtifactId = artifactId,
                        ArtifactTypeId = (int)Krono_ArtifactTypeEnum.Ticket,
                        BinaryData = bytes.Select(b => (int)b).ToArray() //that fucks my mind! why int[]
                    };

                    //Send to KronoDesk, get remove ID returned
                    var remoteAttachment = kronoClient.Document_AddToTicket(remote);
                    // A null result is logged as an error, and the resource gets no mapping.
                    if (remoteAttachment != null)
                    {
                        attachmentIds.Add(new AttachmentMapping(){
                            AttachmentId = Convert.ToInt32(remoteAttachment.AttachmentId.Value),
                            Filename = lRes.FileName,
                            EWSContentId = lRes?.ContentId?.Id //- only used for inline attachments with Exchange server.
                        });

                        //log
                        EvtLogger.Info(string.Format("Attachment #{0} created from file '{1}' for Ticket #{2}.", remoteAttachment.AttachmentId, lRes.FileName, artifactId));
                    }
                    else
                    {
                        EvtLogger.Error(null, "Error uploading attachment '" + lRes.FileName + "' from email.");
                    }
                }
                catch (Exception ex)
                {
                    EvtLogger.Error(ex, "While saving attachment " + lRes.FileName + ".");
                }
            }

            EvtLogger.Exit();
            return attachmentIds;
        }

        /// <summary>
        /// Uses the mapped attachments, and the format of the krono server address, creates anchor mappings for the message.
        /// </summary>
        /// <param name="messageText"></param>
        /// <param name="attachments"></param>
        /// <returns></returns>
        private string processMailTextForAttachments(string messageText, List<AttachmentMapping> attachments, WebApplicationDetails kronoInfo)
        {
            EvtLogger.Enter();
            string cleaned = messageText;

            string linkPreParse = "";
            try
            {
                // This builds the base URL for links. For example, attachment 42 becomes
                // ".../Attachment/42.aspx".
                linkPreParse = kronoInfo.ServerAppUrl.JoinUriSegments("/Attachment");
            }
            catch (Exception ex)
            {
                EvtLogger.Error(ex, "Trying to decode Krono server URL. Will not process attachments in message text.");
            }

            // If the base URL could not be built, the text is returned unchanged.
            if (!string.IsNullOrEmpty(linkPreParse))
            {
                // Matches are taken from the original text, while replacements go into cleaned.
                // Replace swaps every occurrence of the matched text.
                foreach (Match match in Global.INLINE_IMAGE_REGEX1.Matches(messageText))
                {
                    var attchs = attachments.Where(at => string.Equals(at.Filename, match.Groups["imagename"].Value) || string.Equals(at.DisplayName, match.Groups["imagename"].Value) || string.Equals(at.EWSContentId, match.Groups["imagename"].Value));
                    // A reference is rewritten only when exactly one mapping fits it by file name,
                    // display name or content ID. Ambiguous or unknown references stay as they are
                    // and are logged.
                    if (attchs.Count() == 1)
                    {
                        var mapping = attchs.Single();
                        var link = string.Format("{0}/{1}.aspx", linkPreParse, mapping.AttachmentId); //Note lower case sensitivity here.

                        // The whole matched tag is replaced with a new img tag that points at the
                        // uploaded attachment.
                        cleaned = cleaned.Replace(match.Value, "<img src=\"" + link + "\">");
                    }
                    else if (attchs.Count() > 1)
                    {
                        EvtLogger.Warning(null, "Message had more than one reference to an inline attachemnt ('" + match.Groups[0].Value + "').");
                    }
                    else if (attchs.Count() == 0)
                    {
                        EvtLogger.Warning(null, "Message had a reference to an inline attachemnt ('" + match.Groups[0].Value + "') that did not exist.");
                    }
                }

                foreach (Match match in Global.INLINE_IMAGE_REGEX2.Matches(messageText))
                {
                    // This pattern captures the "cid:" reference itself, so each candidate name
                    // gets the "cid:" prefix before comparing.
                    var attchs = attachments.Where(at => ("cid:" + at.Filename).Equals(match.Groups["imagename"].Value) || ("cid:" + at.DisplayName).Equals(match.Groups["imagename"].Value) || ("cid:" + at.EWSContentId).Equals(match.Groups["imagename"].Value));
                    if (attchs.Count() == 1)
                    {
                        var mapping = attchs.Single();
                        string link = string.Format("{0}/{1}.aspx", linkPreParse, mapping.AttachmentId); //Note lower case sensitivity here.

                        // Only the captured cid reference is replaced. The rest of the surrounding
                        // markup is left in place.
                        cleaned = cleaned.Replace(match.Groups["imagename"].Value, link);
                    }
                    else if (attchs.Count() > 1)
                    {
                        EvtLogger.Warning(null, "Message had more than one reference to an inline attachemnt ('" + match.Groups[0].Value + "').");
                    }
                    else if (attchs.Count() == 0)
                    {
                        EvtLogger.Warning(null, "Message had a reference to an inline attachemnt ('" + match.Groups[0].Value + "') that did not exist.");
                    }
                }
            }

            EvtLogger.Exit();
            return cleaned;
        }
    }
}
