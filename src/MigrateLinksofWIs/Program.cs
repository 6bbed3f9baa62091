/*
 * Copies data from work items in a source TFS project collection onto their already-migrated
 * counterparts in a destination collection. Program reads both endpoints from app settings and
 * runs every query definition found directly in one configured shared query folder of the source
 * project. For each item a query returns, it finds the matching destination item through a
 * configurable lookup query, fills empty fields and recreates links and hyperlinks. Logging writes
 * a timestamped file in a Logs folder beside the executable and removes old log files. Mailer
 * mails failures to configured recipients, and the two classes call each other when one of them
 * fails.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace MigrateLinksofWIs
{
    class Logging
    {
        /// <summary>
        /// Writer for this run's log file. Only the static constructor assigns it, and only when
        /// the file did not already exist, so every Log call depends on that step having succeeded.
        /// </summary>
        static StreamWriter fLogger;
        static string newfPath = string.Empty;
        /// <summary>
        /// Captured once when the type initializes, so a whole run writes to one file;
        /// GetDateFromFileName parses this underscore-separated layout back out of the file name.
        /// </summary>
        static string _runtime = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
        /// <summary>
        /// Runs on the first use of Logging, which Main triggers through DeleteOldFiles. It builds
        /// Logs\MoveSharedQueryLog_&lt;timestamp&gt;.log next to the executing assembly, creates
        /// the folder if needed and opens the file for appending. Failures here are mailed rather
        /// than logged, since the writer may not exist yet.
        /// </summary>
        static Logging()
        {
            try
            {
                var localpath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                newfPath = Path.Combine(Path.Combine(localpath, "Logs"), "MoveSharedQueryLog_" + _runtime + ".log");
                if (!Directory.Exists(Path.GetDirectoryName(newfPath)))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(newfPath));
                    }
                    catch (Exception ex)
                    {
                        Mailer.SendMail(ex.Message);
                    }
                }
                if (!File.Exists(newfPath))
                {
                    fLogger = new StreamWriter(newfPath, true);
                }
            }
            catch (Exception ex)
            {
                Mailer.SendMail(ex.Message);
            }
        }
        /// <summary>
        /// Log the data
        /// </summary>
        public static void Log(Exception exception, bool sendMail)
        {
            // Combines the message, the inner exception's message when there is one, and the stack
            // trace. The writer is flushed after every entry, so the file stays current if the
            // process stops.
            string strMessage = string.Concat("\r\n Exception Details \r\n", exception.Message, "\r\n", exception.InnerException != null ? exception.InnerException.Message + "\r\n" : string.Empty, exception.StackTrace);
            fLogger.WriteLine(strMessage);
            fLogger.Flush();
            if (sendMail)
            {
                Mailer.SendMail(strMessage);
            }
        }

        /// <summary>
        /// Log only messages
        /// </summary>
        public static void Log(string message)
        {
            fLogger.WriteLine(message);
            fLogger.Flush();
        }
        ///<summary>
        ///Delete files older than 30 days.
        ///</summary>
        public static void DeleteOldFiles()
        {
            try
            {
                // Age is counted in whole days from midnight of the date in the file name, and
                // only files older than 30 full days are removed. For example, a file dated 31
                // days ago and checked at 09:00 gives Days = 31 and is deleted, while a file 30
                // days and some hours old is kept.
                int NumberOfDays = 30;

                // Every file in the Logs folder is checked, so each name must follow the log
                // naming layout. A name that does not parse throws, and the catch logs the error,
                // which ends the scan of any remaining files.
                string[] filenames = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(newfPath));
                DateTime dtFromFile;
                TimeSpan timeSpan;
                for (int i = 0; i < filenames.Length; i++)
                {
                    dtFromFile = GetDateFromFileName(Path.GetFileName(filenames[i]));
                    timeSpan = DateTime.Now.Subtract(dtFromFile);

                    if ((timeSpan.Days > NumberOfDays) && File.Exists(filenames[i]))
                    {
                        File.Delete(filenames[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("DeleteOldFiles \n {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Splits the name on underscores: "MoveSharedQueryLog_yyyy_MM_dd_HH_mm_ss.log" puts the
        /// prefix at index 0 and year, month and day at indexes 1 to 3. The time parts are ignored,
        /// so the result is midnight of that day.
        /// </summary>
        private static DateTime GetDateFromFileName(string FileName)
        {
            string[] stTemp = FileName.Split('_');
            return new DateTime(Convert.ToInt32(stTemp[1]), Convert.ToInt32(stTemp[2]), Convert.ToInt32(stTemp[3]));
        }
    }

    class Mailer
    {
        /// <summary>
        /// Send Mail
        /// </summary>
        /// <param name="message"></param>
        public static void SendMail(string message)
        {
            try
            {
                System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient("smtphost.example");
                client.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage();
                mailMessage.From = new System.Net.Mail.MailAddress(ConfigurationManager.AppSettings["MailFrom"].ToString());

                // MailTo holds one or more addresses separated by semicolons, and each is added as
                // a separate recipient. If MailFrom or MailTo is missing from app settings, the
                // lookup returns null, ToString throws, and the failure is only logged.
                string mailTo = ConfigurationManager.AppSettings["MailTo"].ToString();
                string[] arrmails = mailTo.Split(';');
                foreach (var mail in arrmails)
                    mailMessage.To.Add(new System.Net.Mail.MailAddress(mail));
                mailMessage.Subject = "Issue in MoveSharedQueries";
                mailMessage.Body = message;
                client.Send(mailMessage);
            }
            catch (Exception ex)
            {
                // Logs without mailing, so a failed send does not call back into SendMail.
                Logging.Log(ex, false);
            }
        }
    }
    class Program
    {
        static void Main(string[] args)
        {
            // Pruning runs first, which also initializes Logging and opens this run's log file
            // before any migration work starts.
            Logging.DeleteOldFiles();

            MigrateLinks();

            Console.WriteLine("Migration Completed.Press any key to exit...");
            Logging.Log("Migration Completed at " + DateTime.Now.ToString());
            // Keeps the console window open until Enter is pressed.
            Console.ReadLine();
        }


        private static void MigrateLinks()
        {
            List<SharedQueryInfo> lstshareqryinfo = new List<SharedQueryInfo>();
            // getConfig returns the source at index 0 and the destination at index 1, and
            // ProcessQueryFolder relies on that order. An exception from either step ends the
            // migration and is only written to the console and the log.
            try
            {
                //Step 1: Get information for connecting to Source and Target TFS.
                lstshareqryinfo = getConfig();

                //Step 2:Go to the query folder configured in Exe.config.Get all queries and execute them.
                ProcessQueryFolder(lstshareqryinfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Logging.Log(ex.Message + "\n Stack Trace :" + ex.StackTrace);
            }
        }

        private static void ProcessQueryFolder(List<SharedQueryInfo> lstshareqryinfo)
        {
            WorkItemCollection sourceWICollection = null;
            WorkItem destWI = null;
            try
            {
                Console.WriteLine("Preparing source TFS connection");
                // Index 0 is the source, whose store supplies the source project's query
                // hierarchy. Index 1 supplies the destination store, which is used for lookups and
                // saves.
                QueryHierarchy qh = getQueryHierarchy(getWorkItemStore(lstshareqryinfo[0].Serverurl), lstshareqryinfo[0].ProjectName);
                Console.WriteLine("Preparing target TFS connection");
                WorkItemStore destworkitemStore = getWorkItemStore(lstshareqryinfo[1].Serverurl);

                Console.WriteLine("Processing query folders and queries\n");
                QueryFolder qf = null;
                // An empty SourceSubFolder means the queries sit directly in the top-level folder;
                // otherwise the named subfolder under it is used.
                if (lstshareqryinfo[0].Subfolder == "")
                {
                    qf = getQueryFolder(qh, lstshareqryinfo[0].Toplevelfolder);
                }
                else
                {
                    qf = initialFolder(getQueryFolder(qh, lstshareqryinfo[0].Toplevelfolder), lstshareqryinfo[0].Subfolder);
                }

                // Opens a second connection to the source server, used only to run the queries;
                // the earlier one served to read the hierarchy.
                WorkItemStore workitemstore = getWorkItemStore(lstshareqryinfo[0].Serverurl);

                // Only query definitions placed directly in the folder are run; nested folders are
                // not searched.
                foreach (QueryDefinition q in qf.OfType<QueryDefinition>())
                {
                    Console.WriteLine("Executing query at " + qf.Path + "::Query Name:" + q.Name);
                    Logging.Log("Executing query at " + qf.Path + "::Query Name:" + q.Name);


                    // Replaces the @project macro with the quoted source project name so the text
                    // can run through WorkItemStore.Query. For example, "[System.TeamProject] =
                    // @project" becomes "[System.TeamProject] = '<SourceProject>'".
                    string qrytext = q.QueryText.Replace("@project", "'" + ConfigurationManager.AppSettings["SourceProject"].ToString() + "'");

                    sourceWICollection = workitemstore.Query(qrytext);
                    //If workitem found.
                    if (sourceWICollection.Count > 0)
                    {
                        foreach (WorkItem SourceWI in sourceWICollection)
                        {
                            Console.WriteLine("Work Item :" + SourceWI.Id);
                            Logging.Log("Source Work Item :" + SourceWI.Id);
                            // destWI is null when no unique match is found. Each Migrate method
                            // checks for this itself and logs the item as not migrated.
                            destWI = GetDestinationWorkItem(SourceWI.Id, destworkitemStore);
                            // The Release Train step always runs; the steps below run only when
                            // their app-setting flags are set.
                            MigrateReleaseTrain(SourceWI, destWI);

                            // Convert.ToBoolean parses the flags, so each must read "true" or
                            // "false" in any letter case. Any other value throws, and the outer
                            // catch then stops processing of all remaining items and queries.
                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["MigrateNumInstance"].ToString()))
                            {
                                MigrateNumInstance(SourceWI, destWI);
                            }

                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["MigrateLinks"].ToString()))
                            {
                                // Hyperlinks are copied before work item links; both steps add to
                                // and save the same destination item.
                                MigrateOtherLinks(SourceWI, destWI, destworkitemStore);
                                MigrateLinks(SourceWI, destWI, destworkitemStore);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Logging.Log(ex.Message + "\n Stack Trace :" + ex.StackTrace);
            }
        }


        /// <summary>
        ///  Get Destination WorkItem based on Source WorkItem ID
        /// </summary>
        /// <param name="WiId"> </param>
        /// <param name="destworkitemStore"></param>
        /// <returns></returns>
        private static WorkItem GetDestinationWorkItem(int WiId, WorkItemStore destworkitemStore)
        {
            WorkItem migWI = null;
            WorkItemCollection searchResults = null;

            try
            {
                // MigratedWIQry is a WIQL query run on the destination that contains the
                // placeholder ###WiID, which is replaced with the source ID. For source item 1234,
                // "... = ###WiID" becomes "... = 1234".
                string qryText = ConfigurationManager.AppSettings["MigratedWIQry"].ToString();
                qryText = qryText.Replace("###WiID", WiId.ToString());
                searchResults = destworkitemStore.Query(qryText);

                // Only a single match counts as the migrated item. Zero or several matches, or a
                // query error, make the method return null.
                if (searchResults.Count == 1)
                {
                    migWI = searchResults[0];
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Logging.Log(e.Message + "\n Stack Trace :" + e.StackTrace);
            }
            return migWI;
        }

        /// <summary>
        /// Returns the named child of parentFolder when it exists, cast to a folder. Otherwise it
        /// constructs a new QueryFolder with that name and parentFolder as its parent.
        /// </summary>
        private static QueryFolder initialFolder(QueryFolder parentFolder, string subFolder)
        {
            QueryFolder qf = null;

            if (parentFolder.Contains(subFolder))
            {
                qf = (QueryFolder)parentFolder[subFolder];
            }
            else
            {
                qf = new QueryFolder(subFolder, parentFolder);
            }
            return qf;
        }

        private static QueryFolder getQueryFolder(QueryHierarchy qryhirch, string toplevel)
        {
            QueryFolder qf = null;
            // Scans the top-level items of the hierarchy and keeps the last one whose name equals
            // toplevel. Returns null when none matches.
            foreach (QueryFolder qft in qryhirch)
            {
                if (qft.Name == toplevel)
                {
                    qf = qft;
                }
            }
            return qf;
        }

        private static QueryHierarchy getQueryHierarchy(WorkItemStore objworkitemstore, string projectname)
        {
            ProjectCollection objprojCollection = objworkitemstore.Projects;
            Project selectedProject = objprojCollection[projectname];
            return selectedProject.QueryHierarchy;
        }

        /// <summary>
        /// Get Workitemstore for Source and target TFS
        /// </summary>
        /// <param name="serverURI"></param>
        /// <returns></returns>
        private static WorkItemStore getWorkItemStore(string serverURI)
        {
            Console.WriteLine("Connecting to {0}...", serverURI);
            // Resolves the project collection for the URI and asks it for its WorkItemStore
            // service; the cast relies on GetService returning that type.
            TfsTeamProjectCollection tfs = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri(serverURI));
            WorkItemStore workStore = (WorkItemStore)tfs.GetService(typeof(WorkItemStore));
            return (workStore);
        }

        private static List<SharedQueryInfo> getConfig()
        {
            // The source gets server, project and folder settings. The destination gets only
            // server and project, and its folder fields stay null because only the source's
            // folders are read. The list holds the source first and the destination second.
            SharedQueryInfo sqrySource = new SharedQueryInfo();
            SharedQueryInfo sqryDest = new SharedQueryInfo();
            List<SharedQueryInfo> lstSharedQueres = new List<SharedQueryInfo>();
            sqrySource.Serverurl = ConfigurationManager.AppSettings["SourceTFSserverUrl"].ToString();
            sqrySource.ProjectName = ConfigurationManager.AppSettings["SourceProject"].ToString();
            sqrySource.Toplevelfolder = ConfigurationManager.AppSettings["SourceTopFolder"].ToString();
            sqrySource.Subfolder = ConfigurationManager.AppSettings["SourceSubFolder"].ToString();

            sqryDest.Serverurl = ConfigurationManager.AppSettings["DestTFSserverUrl"].ToString();
            sqryDest.ProjectName = ConfigurationManager.AppSettings["DestProject"].ToString();

            lstSharedQueres.Add(sqrySource);
            lstSharedQueres.Add(sqryDest);

            return lstSharedQueres;


        }

        /// <summary>
        ///  Migrate Number of instance
        /// </summary>
        /// <param name="sourceWI"></param>
        /// <param name="destWI"></param>
        private static void MigrateNumInstance(WorkItem sourceWI, WorkItem destWI)
        {

            try
            {
                // Only destination Bugs are updated, and only while their Num Instance is still
                // null, so an existing value is never overwritten. The else branch logs the same
                // "not migrated" message both for a missing destination item and for one that is
                // not a Bug.
                if (destWI != null && destWI.Type.Name == "Bug")
                {

                    if (destWI.Fields["Num Instance"].Value == null)
                    {
                        // The value is assigned between Open and Save, so the change is committed
                        // within this call.
                        destWI.Open();
                        destWI.Fields["Num Instance"].Value = sourceWI.Fields["Num Instance"].Value;
                        destWI.Save();
                        destWI.Close();
                        Console.WriteLine("Num Instance value saved from Source Work Item " + sourceWI.Id + " to Destination Work Item " + destWI.Id);
                        Logging.Log("Num Instance value saved from Source Work Item " + sourceWI.Id + " to Destination Work Item " + destWI.Id);
                    }
                }
                else
                {
                    Console.WriteLine("Work Item " + sourceWI.Id + " is not migrated in destination TFS.");
                    Logging.Log("Work Item " + sourceWI.Id + " is not migrated in destination TFS.");
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message + " Stacktrace:" + ex.StackTrace);
            }
        }

        private static void MigrateReleaseTrain(WorkItem sourceWI, WorkItem destWI)
        {
            try
            {
                if (destWI != null)
                {

                    // Convert.ToString turns a null value into an empty string, so null and empty
                    // both count as unset. Only then is the fixed value "Aluminum" written,
                    // whatever the source item holds, although the log line still names the source
                    // item.
                    if (string.IsNullOrEmpty(Convert.ToString(destWI.Fields["Release Train"].Value)))
                    {
                        destWI.Open();
                        destWI.Fields["Release Train"].Value = "Aluminum";
                        destWI.Save();
                        destWI.Close();
                        Console.WriteLine("Release Train value saved from Source Work Item " + sourceWI.Id + " to Destination Work Item " + destWI.Id);
                        Logging.Log("Release Train value saved from Source Work Item " + sourceWI.Id + " to Destination Work Item " + destWI.Id);
                    }
                }
                else
                {
                    Console.WriteLine("Work Item " + sourceWI.Id + " is not migrated in destination TFS.");
                    Logging.Log("Work Item " + sourceWI.Id + " is not migrated in destination TFS.");
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message + " Stacktrace:" + ex.StackTrace);
            }
        }

        private static void MigrateLinks(WorkItem sourceWI, WorkItem destWI, WorkItemStore destworkitemStore)
        {
            WorkItem wiLink = null;
            int count;
            WorkItemLinkTypeEnd originallinkEnd;
            try
            {
                // count only numbers the log lines for this item's links.
                count = 0;
                if (destWI != null)
                {
                    foreach (WorkItemLink wil in sourceWI.WorkItemLinks)
                    {
                        count++;
                        try
                        {
                            // The link end is later looked up by the source end's name in the
                            // destination store, so the destination must define a link type end
                            // with that exact name. The target is then mapped through
                            // GetDestinationWorkItem, just like the item itself.
                            Console.WriteLine("Count:" + count + "::: Linking  Work Item " + wil.TargetId + " to destination work Item " + destWI.Id);
                            Logging.Log("Count:" + count + "::: Linking  Work Item " + wil.TargetId + " to destination work Item " + destWI.Id);

                            //Get instance of specific link type end 
                            // Go to following for default links hierarchy-reverse,childlinktype-forward.

                            originallinkEnd = destworkitemStore.WorkItemLinkTypes.LinkTypeEnds[wil.LinkTypeEnd.Name];


                            // get destination workitem and Create WorkItemInstance and
                            //Set the value of Field WorkItem linkends.
                            wiLink = GetDestinationWorkItem(wil.TargetId, destworkitemStore);

                            if (wiLink != null)
                            {
                                //Add WorkItemLink to Link collection, associating the WorkItemInstance , originallinkEnd  
                                Console.WriteLine("Found migrated work item " + wiLink.Id + " for source link work item " + wil.TargetId);
                                Logging.Log("Found migrated work item " + wiLink.Id + " for source link work item " + wil.TargetId);

                                // Islinkexists compares target IDs only, so an existing link of
                                // any type to the same item stops this link from being added.
                                bool islinkExists = Islinkexists(wiLink.Id, destWI);
                                if (!islinkExists)
                                {
                                    destWI.Links.Add(new WorkItemLink(originallinkEnd, wiLink.Id));
                                    // Saving after each link keeps the links already added if a
                                    // later one fails.
                                    destWI.Save();
                                    Console.WriteLine("Work Items Linked Successfully.Source Work Item:" + sourceWI.Id + "||Dest Work Item:" + destWI.Id + "||Linked Work Item:" + wiLink.Id);
                                    Logging.Log("Work Items Linked Successfully.Source Work Item:" + sourceWI.Id + "||Dest Work Item:" + destWI.Id + "||Linked Work Item:" + wiLink.Id);
                                }
                                else
                                {
                                    Console.WriteLine("Link already exists for work item. Source Work Item:" + sourceWI.Id + "||Dest Work Item:" + destWI.Id + "||Existing Linked Work Item:" + wiLink.Id);
                                    Logging.Log("Link already exists for work item.Source Work Item:" + sourceWI.Id + "||Dest Work Item:" + destWI.Id + "||Existing Linked Work Item:" + wiLink.Id);
                                }

                            }
                            else
                            {
                                Console.WriteLine("Linked Source Work Item " + wil.TargetId + " is not migrated in destination TFS.");
                                Logging.Log("Linked Source Work Item " + wil.TargetId + " is not migrated in destination TFS.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reset discards unsaved changes on the destination item, such as a
                            // link that failed to save, so the next link starts from the saved
                            // state. The loop then goes on with the remaining links.
                            destWI.Reset();
                            Console.WriteLine(ex.Message);
                            Logging.Log(ex.Message + "\n Stack Trace :" + ex.StackTrace);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Work Item " + sourceWI.Id + " is not migrated in destination TFS.");
                    Logging.Log("Work Item " + sourceWI.Id + " is not migrated in destination TFS.");
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message + " Stacktrace:" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Walks the destination item's work item links and returns true at the first one whose
        /// target ID matches. Returns false when none match or the item has no links.
        /// </summary>
        private static Boolean Islinkexists(int WIid, WorkItem destWI)
        {
            Boolean isExists = false;

            foreach (WorkItemLink wil in destWI.WorkItemLinks)
            {
                if (wil.TargetId == WIid)
                {
                    isExists = true;
                    break;
                }
                else
                {
                    isExists = false;
                }
            }
            return isExists;
        }

        /// <summary>
        /// Recreates only hyperlinks, each with the same location and saved at once; every other
        /// link kind is skipped. An exception stops processing of this item's remaining links and
        /// is logged with its message only.
        /// </summary>
        private static void MigrateOtherLinks(WorkItem sourceWI, WorkItem destWI, WorkItemStore destworkitemStore)
        {
            try
            {
                //get the links from the source work item
                LinkCollection lc = sourceWI.Links;
                //iterate through the links in the source collection and create matching ones for the target work item
                foreach (Link l in lc)
                {
                    switch (l.BaseType)
                    {
                        //ignore external links
                        case BaseLinkType.ExternalLink:
                            break;
                        //if it's a hyperlink, create a new one with the same URL
                        case BaseLinkType.Hyperlink:
                            Hyperlink hl = (Hyperlink)l;
                            Hyperlink newhl = new Hyperlink(hl.Location);

                            destWI.Links.Add(newhl);
                            destWI.Save();
                            break;
                        //ignore related links, they're not allowed cross-collection
                        case BaseLinkType.RelatedLink:
                            break;
                        //Extended link type. don't ignore this in a production-quality converter
                        case BaseLinkType.Unknown:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log(ex.Message);
            }

        }
    }
}
