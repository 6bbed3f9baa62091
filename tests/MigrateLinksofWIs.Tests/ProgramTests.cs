/*
 * These xUnit tests run the built migration program end to end and then check the destination
 * collection file and what the program printed or logged. Run sets up a fresh temporary folder
 * with the config, its overrides and both collection files, then starts the program there. Item
 * then reads work items back from Dest.json. Source items 1 to 5 are matched to destination items
 * by Mirrored TFS ID, and the tests check copied fields, recreated links, reports for items
 * lacking a single twin, and log cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace MigrateLinksofWIs.Tests
{
    /// <summary>
    /// Each test runs the built program as its users do, from a folder of its own that holds the
    /// program, its MigrateLinksofWIs.dll.config and the two collection files of the TFS stand-in.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// In the source project, Shared Queries/Migration holds the query All, which selects every
        /// item of the project. Bugs holds an empty Triage folder beside Open bugs, which selects
        /// items 1 and 3. Item 1 is a Bug with Num Instance 3, child links to 2 and 4, a related
        /// link to 3 and one hyperlink, and items 2, 3 and 4 already carry the reverse ends.
        /// </summary>
        const string SourceCollection = """
            { "Projects": [ { "Name": "Fabrikam", "Items": [
                { "Name": "Shared Queries", "Items": [ { "Name": "Migration", "Items": [
                  { "Name": "All", "QueryText": "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = @project" } ] } ] },
                { "Name": "Bugs", "Items": [ { "Name": "Triage", "Items": [] },
                  { "Name": "Open bugs", "QueryText": "SELECT [System.Id] FROM WorkItems WHERE [System.WorkItemType] = 'Bug'" } ] } ] } ],
              "LinkTypes": [ { "ForwardName": "Child", "ReverseName": "Parent" }, { "ForwardName": "Related", "ReverseName": "Related" } ],
              "WorkItems": [
                { "Id": 1, "Fields": { "System.TeamProject": "Fabrikam", "System.WorkItemType": "Bug", "Num Instance": 3 },
                  "Links": [ { "End": "Child", "TargetId": 2 }, { "End": "Related", "TargetId": 3 }, { "End": "Child", "TargetId": 4 } ],
                  "Hyperlinks": [ "http://wiki.example/1" ] },
                { "Id": 2, "Fields": { "System.TeamProject": "Fabrikam", "System.WorkItemType": "Task", "Num Instance": 7 }, "Links": [ { "End": "Parent", "TargetId": 1 } ] },
                { "Id": 3, "Fields": { "System.TeamProject": "Fabrikam", "System.WorkItemType": "Bug", "Num Instance": 5 }, "Links": [ { "End": "Related", "TargetId": 1 } ] },
                { "Id": 4, "Fields": { "System.TeamProject": "Fabrikam", "System.WorkItemType": "Task" }, "Links": [ { "End": "Parent", "TargetId": 1 } ] },
                { "Id": 5, "Fields": { "System.TeamProject": "Fabrikam", "System.WorkItemType": "Task" } } ] }
            """;

        /// <summary>
        /// Each destination twin holds its source Id in Mirrored TFS ID. Items 1, 2 and 3 have one
        /// twin each (101 to 103), 4 has none and 5 has two (105 and 106). No twin has links yet,
        /// and only 103 has a Num Instance.
        /// </summary>
        const string DestCollection = """
            { "LinkTypes": [ { "ForwardName": "Child", "ReverseName": "Parent" }, { "ForwardName": "Related", "ReverseName": "Related" } ],
              "WorkItems": [
                { "Id": 101, "Fields": { "System.TeamProject": "Target", "System.WorkItemType": "Bug", "Mirrored TFS ID": 1, "Release Train": "" } },
                { "Id": 102, "Fields": { "System.TeamProject": "Target", "System.WorkItemType": "Task", "Mirrored TFS ID": 2, "Release Train": "Copper" } },
                { "Id": 103, "Fields": { "System.TeamProject": "Target", "System.WorkItemType": "Bug", "Mirrored TFS ID": 3, "Num Instance": 9 } },
                { "Id": 105, "Fields": { "System.TeamProject": "Target", "System.WorkItemType": "Task", "Mirrored TFS ID": 5, "Release Train": "" } },
                { "Id": 106, "Fields": { "System.TeamProject": "Target", "System.WorkItemType": "Task", "Mirrored TFS ID": 5, "Release Train": "" } } ] }
            """;

        [Fact]
        public void MigratesTheSubfolderQueriesToTheTwins()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string output = Run(folder);

            // Twins whose Release Train is empty (101) or missing (103) end up with Aluminum,
            // while 102 keeps Copper.
            Assert.Equal("Aluminum", (string)Item(folder, 101)["Fields"]["Release Train"]);
            Assert.Equal("Aluminum", (string)Item(folder, 103)["Fields"]["Release Train"]);
            Assert.Equal("Copper", (string)Item(folder, 102)["Fields"]["Release Train"]);
            // An item with no twin (4) and one with two twins (5) get the same report, and neither
            // of 5's twins is changed.
            Assert.Contains("Work Item 4 is not migrated in destination TFS.", output);
            Assert.Contains("Work Item 5 is not migrated in destination TFS.", output);
            Assert.Equal("", (string)Item(folder, 105)["Fields"]["Release Train"]);
            Assert.Equal("", (string)Item(folder, 106)["Fields"]["Release Train"]);
        }

        [Fact]
        public void RunsTheTopFolderQueriesWhenNoSubfolderIsSet()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // With an empty subfolder the queries in the top folder Bugs run. Only Open bugs runs,
            // and it selects the Bugs 1 and 3, so the Task 2 is never reached.
            string output = Run(folder, "SourceTopFolder", "Bugs", "SourceSubFolder", "");

            Assert.Contains("Query Name:Open bugs", output);
            Assert.Contains("Work Item :3", output);
            Assert.DoesNotContain("Work Item :2", output);
            Assert.Equal("Aluminum", (string)Item(folder, 101)["Fields"]["Release Train"]);
        }

        [Fact]
        public void CopiesNumInstanceOntoEmptyBugTwinsOnly()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Run(folder);

            // Only Bug twins are filled. 101 had no Num Instance and takes 3 from item 1, 103
            // keeps its own 9 instead of 5, and the Task twin 102 gets nothing even though item 2
            // has 7.
            Assert.Equal(3, (int)Item(folder, 101)["Fields"]["Num Instance"]);
            Assert.Equal(9, (int)Item(folder, 103)["Fields"]["Num Instance"]);
            Assert.Null(Item(folder, 102)["Fields"]["Num Instance"]);

            // Run copies files with File.Copy, which throws on a file already there, so a second
            // run needs a fresh folder, which also starts from an unchanged Dest.json.
            folder = Directory.CreateTempSubdirectory().FullName;
            Run(folder, "MigrateNumInstance", "false");

            Assert.Null(Item(folder, 101)["Fields"]["Num Instance"]);
        }

        [Fact]
        public void RecreatesLinksBetweenTheTwins()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string output = Run(folder);

            Assert.Equal("""["http://wiki.example/1"]""", Item(folder, 101)["Hyperlinks"].ToJsonString());
            Assert.Equal("""[{"End":"Child","TargetId":102},{"End":"Related","TargetId":103}]""", Item(folder, 101)["Links"].ToJsonString());
            Assert.Equal("""[{"End":"Parent","TargetId":101}]""", Item(folder, 102)["Links"].ToJsonString());
            Assert.Equal("""[{"End":"Related","TargetId":101}]""", Item(folder, 103)["Links"].ToJsonString());
            // All has no ORDER BY, so the store returns items sorted by System.Id. Item 1 is
            // handled first, and its Save gives 102 the Parent end pointing at 101, so item 2's
            // own Parent link finds it already in place.
            Assert.Contains("Link already exists for work item. Source Work Item:2||Dest Work Item:102||Existing Linked Work Item:101", output);
            Assert.Contains("Linked Source Work Item 4 is not migrated in destination TFS.", output);

            folder = Directory.CreateTempSubdirectory().FullName;
            Run(folder, "MigrateLinks", "false");

            // Dest.json as written has no Links or Hyperlinks for 101. The empty arrays appear
            // because a Save rewrites the whole file from the store's data, in which every work
            // item has both lists, empty by default.
            Assert.Equal("[]", Item(folder, 101)["Links"].ToJsonString());
            Assert.Equal("[]", Item(folder, 101)["Hyperlinks"].ToJsonString());
        }

        [Fact]
        public void LogsTheRunAndDeletesLogsOlderThanThirtyDays()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string logs = Directory.CreateDirectory(Path.Combine(folder, "Logs")).FullName;
            string oldLog = Path.Combine(logs, "MoveSharedQueryLog_2000_01_01_00_00_00.log");
            string todaysLog = Path.Combine(logs, "MoveSharedQueryLog_" + DateTime.Now.ToString("yyyy_MM_dd") + "_00_00_00.log");
            File.WriteAllText(oldLog, "");
            File.WriteAllText(todaysLog, "");
            Run(folder);

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(todaysLog));
            string[] runLogs = Array.FindAll(Directory.GetFiles(logs), file => file != todaysLog);
            string log = File.ReadAllText(Assert.Single(runLogs));
            // The hierarchy has the project's name and no parent, so QueryFolder.Path gives the
            // Migration folder as the project name, then /Shared Queries, then /Migration.
            Assert.Contains("Executing query at Fabrikam/Shared Queries/Migration::Query Name:All", log);
            Assert.Contains("Source Work Item :1", log);
            Assert.Contains("Migration Completed", log);
        }

        /// <summary>
        /// Starts `dotnet MigrateLinksofWIs.dll` in folder with empty input; settings are key, value pairs
        /// that replace the defaults. Returns what the program printed.
        /// </summary>
        private static string Run(string folder, params string[] settings)
        {
            Dictionary<string, string> appSettings = new Dictionary<string, string>
            {
                { "SourceTFSserverUrl", "http://localhost:8080/tfs/Source" },
                { "SourceProject", "Fabrikam" },
                { "SourceTopFolder", "Shared Queries" },
                { "SourceSubFolder", "Migration" },
                { "DestTFSserverUrl", "http://localhost:8080/tfs/Dest" },
                { "DestProject", "Target" },
                { "MigratedWIQry", "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = 'Target' AND [Mirrored TFS ID] = ###WiID" },
                { "MigrateNumInstance", "true" },
                { "MigrateLinks", "true" }
            };
            // Settings come as key, value pairs, so an odd count throws IndexOutOfRangeException
            // at the last key.
            for (int i = 0; i < settings.Length; i += 2)
            {
                appSettings[settings[i]] = settings[i + 1];
            }
            string config = "<configuration><appSettings>";
            foreach (KeyValuePair<string, string> setting in appSettings)
            {
                config += "<add key=\"" + setting.Key + "\" value=\"" + setting.Value + "\" />";
            }
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(folder, "MigrateLinksofWIs.dll.config"), config + "</appSettings></configuration>");
            // These names match the last segment of each default URL, the way
            // TfsTeamProjectCollection builds them: /tfs/Source gives Source.json. The program
            // runs in this folder, so that is where it finds them.
            File.WriteAllText(Path.Combine(folder, "Source.json"), SourceCollection);
            File.WriteAllText(Path.Combine(folder, "Dest.json"), DestCollection);

            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "MigrateLinksofWIs.dll");
            startInfo.WorkingDirectory = folder;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            Process process = Process.Start(startInfo);
            // Closing the redirected input at once leaves the program nothing to read, so it never
            // waits on the test for input.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static JsonNode Item(string folder, int id)
        {
            // This reads the file as the program left it. First throws if no work item has this
            // Id, and a missing field reads as null, which the Num Instance checks rely on.
            JsonArray workItems = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "Dest.json")))["WorkItems"].AsArray();
            return workItems.First(item => (int)item["Id"] == id);
        }
    }
}
