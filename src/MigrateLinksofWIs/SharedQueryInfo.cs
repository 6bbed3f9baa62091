/*
 * Holds the settings for one side of the migration. getConfig fills all four values for the source
 * but only the server URL and project name for the destination.
 */
namespace MigrateLinksofWIs
{
    class SharedQueryInfo
    {
        private string serverurl;
        private string projectname;
        private string toplevelfolder;
        private string subfolder;
        public string Serverurl
        {
            get { return serverurl; }
            set { serverurl = value; }
        }
        public string ProjectName
        {
            get { return projectname; }
            set { projectname = value; }
        }
        public string Toplevelfolder
        {
            get { return toplevelfolder; }
            set { toplevelfolder = value; }
        }
        public string Subfolder
        {
            get { return subfolder; }
            set { subfolder = value; }
        }
    }
}
