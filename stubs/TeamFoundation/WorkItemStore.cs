// Stand-in for the TFS client object model and server: the store keeps one collection in a JSON
// file (projects with their query folders, link types, work items) and answers WIQL queries on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// The store reads the whole collection file once, turning JSON strings and numbers into field
    /// values and anything else into null, and registers each link type end under both its forward
    /// and its reverse name. Query loads every work item into a DataTable and filters it, and
    /// Projects builds the query folder trees. Work items read their data through GetData, and
    /// Write saves the whole collection back to the file.
    /// </summary>
    public class WorkItemStore
    {
        private string collectionFile;
        private CollectionData data;

        /// <summary>
        /// This takes a file path, whereas the TFS client's WorkItemStore is built from a team
        /// project collection.
        /// </summary>
        public WorkItemStore(string collectionFile)
        {
            this.collectionFile = collectionFile;
            data = JsonSerializer.Deserialize<CollectionData>(File.ReadAllText(collectionFile));
            foreach (WorkItemData item in data.WorkItems)
            {
                foreach (string name in item.Fields.Keys.ToList())
                {
                    item.Fields[name] = ToValue(item.Fields[name]);
                }
            }
            WorkItemLinkTypes = new WorkItemLinkTypeCollection();
            foreach (LinkTypeData linkType in data.LinkTypes)
            {
                WorkItemLinkTypes.LinkTypeEnds[linkType.ForwardName] = new WorkItemLinkTypeEnd(linkType.ForwardName, linkType.ReverseName);
                WorkItemLinkTypes.LinkTypeEnds[linkType.ReverseName] = new WorkItemLinkTypeEnd(linkType.ReverseName, linkType.ForwardName);
            }
        }

        public WorkItemLinkTypeCollection WorkItemLinkTypes { get; private set; }

        public ProjectCollection Projects
        {
            get
            {
                ProjectCollection projects = new ProjectCollection();
                foreach (QueryItemData project in data.Projects)
                {
                    projects[project.Name] = new Project(new QueryHierarchy(project));
                }
                return projects;
            }
        }

        /// <summary>
        /// Runs SELECT ... FROM WorkItems [WHERE ...] [ORDER BY ...]: the WHERE and ORDER BY are
        /// evaluated by DataTable.Select over one row per work item and one column per field.
        /// </summary>
        public WorkItemCollection Query(string wiql)
        {
            Match match = Regex.Match(wiql, @"^\s*SELECT\s.+?\sFROM\s+WorkItems(\s+WHERE\s(?<where>.+?))?(\s+ORDER\s+BY\s(?<order>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ArgumentException("The query is not supported: " + wiql);
            }
            DataTable table = new DataTable();
            table.Columns.Add("System.Id", typeof(int));
            foreach (WorkItemData item in data.WorkItems)
            {
                foreach (KeyValuePair<string, object> field in item.Fields)
                {
                    if (!table.Columns.Contains(field.Key))
                    {
                        table.Columns.Add(field.Key, field.Value == null ? typeof(string) : field.Value.GetType());
                    }
                }
            }
            foreach (WorkItemData item in data.WorkItems)
            {
                DataRow row = table.NewRow();
                row["System.Id"] = item.Id;
                foreach (KeyValuePair<string, object> field in item.Fields)
                {
                    row[field.Key] = field.Value ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            WorkItemCollection workItems = new WorkItemCollection();
            string sort = match.Groups["order"].Success ? match.Groups["order"].Value : "[System.Id]";
            foreach (DataRow row in table.Select(match.Groups["where"].Value, sort))
            {
                workItems.Add(new WorkItem(this, (int)row["System.Id"]));
            }
            return workItems;
        }

        internal WorkItemData GetData(int id)
        {
            return data.WorkItems.First(item => item.Id == id);
        }

        internal void Write()
        {
            File.WriteAllText(collectionFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
        }

        private static object ToValue(object value)
        {
            JsonElement element = value is JsonElement ? (JsonElement)value : default(JsonElement);
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long number;
                    // Whole JSON numbers become long values here, while the TFS client gives
                    // integer fields as int.
                    return element.TryGetInt64(out number) ? (object)number : element.GetDouble();
            }
            return null;
        }
    }

    public class ProjectCollection : Dictionary<string, Project>
    {
    }

    public class Project
    {
        internal Project(QueryHierarchy queryHierarchy)
        {
            QueryHierarchy = queryHierarchy;
        }

        public QueryHierarchy QueryHierarchy { get; private set; }
    }

    public class QueryItem
    {
        public string Name { get; protected set; }
    }

    public class QueryDefinition : QueryItem
    {
        public QueryDefinition(string name, string queryText)
        {
            Name = name;
            QueryText = queryText;
        }

        public string QueryText { get; private set; }
    }

    public class QueryFolder : QueryItem, IEnumerable
    {
        private List<QueryItem> items = new List<QueryItem>();
        private QueryFolder parent;

        /// <summary>
        /// Adds an empty folder under parent; it is not saved to the collection.
        /// </summary>
        public QueryFolder(string name, QueryFolder parent)
        {
            Name = name;
            this.parent = parent;
            if (parent != null)
            {
                parent.items.Add(this);
            }
        }

        internal QueryFolder(QueryItemData folder, QueryFolder parent) : this(folder.Name, parent)
        {
            foreach (QueryItemData item in folder.Items)
            {
                if (item.QueryText != null)
                {
                    items.Add(new QueryDefinition(item.Name, item.QueryText));
                }
                else
                {
                    new QueryFolder(item, this);
                }
            }
        }

        public string Path
        {
            get { return parent == null ? Name : parent.Path + "/" + Name; }
        }

        public QueryItem this[string name]
        {
            get { return items.First(item => item.Name == name); }
        }

        public bool Contains(string name)
        {
            return items.Exists(item => item.Name == name);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// The project's query tree: its items are the project's top folders.
    /// </summary>
    public class QueryHierarchy : QueryFolder
    {
        internal QueryHierarchy(QueryItemData project) : base(project, null)
        {
        }
    }

    public class WorkItemLinkTypeCollection
    {
        public Dictionary<string, WorkItemLinkTypeEnd> LinkTypeEnds { get; } = new Dictionary<string, WorkItemLinkTypeEnd>();
    }

    public class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(string name, string oppositeName)
        {
            Name = name;
            OppositeName = oppositeName;
        }

        public string Name { get; private set; }

        internal string OppositeName { get; private set; }
    }

    // The collection file's contents.
    internal class CollectionData
    {
        public List<QueryItemData> Projects { get; set; } = new List<QueryItemData>();
        public List<LinkTypeData> LinkTypes { get; set; } = new List<LinkTypeData>();
        public List<WorkItemData> WorkItems { get; set; } = new List<WorkItemData>();
    }

    // A project (its Items are the top folders), a query folder, or a query (with QueryText).
    internal class QueryItemData
    {
        public string Name { get; set; }
        public string QueryText { get; set; }
        public List<QueryItemData> Items { get; set; } = new List<QueryItemData>();
    }

    internal class LinkTypeData
    {
        public string ForwardName { get; set; }
        public string ReverseName { get; set; }
    }

    internal class WorkItemData
    {
        public int Id { get; set; }
        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();
        public List<LinkData> Links { get; set; } = new List<LinkData>();
        public List<string> Hyperlinks { get; set; } = new List<string>();
    }

    internal class LinkData
    {
        public string End { get; set; }
        public int TargetId { get; set; }
    }
}
