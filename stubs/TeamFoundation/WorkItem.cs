// Stand-in for the TFS client object model and server: a work item edits a copy of its stored
// fields and links; Save writes them back to the collection file, Reset drops the copy.
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// A WorkItem works on its own copy of the stored fields and links: Fields and Links read and
    /// change that copy, Save writes it back into the store's data and file, and Reset, which the
    /// constructor also runs, rebuilds it from that data.
    /// </summary>
    public class WorkItem
    {
        private WorkItemStore store;
        private Dictionary<string, object> fields;
        private LinkCollection links;

        internal WorkItem(WorkItemStore store, int id)
        {
            this.store = store;
            Id = id;
            Reset();
        }

        public int Id { get; private set; }

        public WorkItemType Type
        {
            get { return new WorkItemType(System.Convert.ToString(Fields["System.WorkItemType"].Value)); }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(fields); }
        }

        /// <summary>
        /// Hyperlinks and work item links.
        /// </summary>
        public LinkCollection Links
        {
            get { return links; }
        }

        public WorkItemLinkCollection WorkItemLinks
        {
            get
            {
                WorkItemLinkCollection workItemLinks = new WorkItemLinkCollection();
                foreach (Link link in links)
                {
                    if (link is WorkItemLink)
                    {
                        workItemLinks.Add((WorkItemLink)link);
                    }
                }
                return workItemLinks;
            }
        }

        /// <summary>
        /// This is empty in this stub, while in the TFS client Open readies the work item for
        /// editing.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        /// <summary>
        /// Writes the fields and links to the collection; a new work item link also gives its
        /// target the reverse end, pointing back to this work item.
        /// </summary>
        public void Save()
        {
            // Unlike the TFS client, whose Save validates the fields and throws on invalid values,
            // this stub writes whatever values are set.
            WorkItemData data = store.GetData(Id);
            List<LinkData> savedLinks = new List<LinkData>();
            List<string> savedHyperlinks = new List<string>();
            foreach (Link link in links)
            {
                if (link is Hyperlink)
                {
                    savedHyperlinks.Add(((Hyperlink)link).Location);
                    continue;
                }
                WorkItemLink workItemLink = (WorkItemLink)link;
                if (!data.Links.Exists(saved => saved.End == workItemLink.LinkTypeEnd.Name && saved.TargetId == workItemLink.TargetId))
                {
                    store.GetData(workItemLink.TargetId).Links.Add(new LinkData { End = workItemLink.LinkTypeEnd.OppositeName, TargetId = Id });
                }
                savedLinks.Add(new LinkData { End = workItemLink.LinkTypeEnd.Name, TargetId = workItemLink.TargetId });
            }
            data.Fields = new Dictionary<string, object>(fields);
            data.Links = savedLinks;
            data.Hyperlinks = savedHyperlinks;
            store.Write();
        }

        /// <summary>
        /// Drops the changes that are not saved.
        /// </summary>
        public void Reset()
        {
            WorkItemData data = store.GetData(Id);
            fields = new Dictionary<string, object>(data.Fields);
            links = new LinkCollection();
            foreach (LinkData link in data.Links)
            {
                links.Add(new WorkItemLink(store.WorkItemLinkTypes.LinkTypeEnds[link.End], link.TargetId));
            }
            foreach (string location in data.Hyperlinks)
            {
                links.Add(new Hyperlink(location));
            }
        }
    }

    public class WorkItemCollection : List<WorkItem>
    {
    }

    public class WorkItemType
    {
        internal WorkItemType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class FieldCollection
    {
        private Dictionary<string, object> fields;

        internal FieldCollection(Dictionary<string, object> fields)
        {
            this.fields = fields;
        }

        public Field this[string name]
        {
            // Any name gives a Field here, unlike the TFS client, which throws for a field that
            // the work item type does not define.
            get { return new Field(fields, name); }
        }
    }

    public class Field
    {
        private Dictionary<string, object> fields;
        private string name;

        internal Field(Dictionary<string, object> fields, string name)
        {
            this.fields = fields;
            this.name = name;
        }

        /// <summary>
        /// A field the work item lacks reads null.
        /// </summary>
        public object Value
        {
            get { return fields.ContainsKey(name) ? fields[name] : null; }
            set { fields[name] = value; }
        }
    }

    public enum BaseLinkType
    {
        ExternalLink,
        Hyperlink,
        RelatedLink,
        Unknown
    }

    public abstract class Link
    {
        public abstract BaseLinkType BaseType { get; }
    }

    public class LinkCollection : List<Link>
    {
    }

    public class Hyperlink : Link
    {
        public Hyperlink(string location)
        {
            Location = location;
        }

        public string Location { get; private set; }

        public override BaseLinkType BaseType
        {
            get { return BaseLinkType.Hyperlink; }
        }
    }

    /// <summary>
    /// A link to another work item: a related link, which MigrateLinks handles.
    /// </summary>
    public class WorkItemLink : Link
    {
        public WorkItemLink(WorkItemLinkTypeEnd linkTypeEnd, int targetId)
        {
            LinkTypeEnd = linkTypeEnd;
            TargetId = targetId;
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; private set; }

        public int TargetId { get; private set; }

        public override BaseLinkType BaseType
        {
            get { return BaseLinkType.RelatedLink; }
        }
    }

    public class WorkItemLinkCollection : List<WorkItemLink>
    {
    }
}
