// Stand-in for the TFS client object model and server: a collection is the JSON file
// named by the last segment of its URL, in the current folder (see WorkItemStore).
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollectionFactory
    {
        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri)
        {
            // New instance per call; the real factory caches per URI.
            return new TfsTeamProjectCollection(uri);
        }
    }

    public class TfsTeamProjectCollection
    {
        private string collectionFile;

        public TfsTeamProjectCollection(Uri uri)
        {
            collectionFile = System.IO.Path.GetFileName(uri.AbsolutePath.TrimEnd('/')) + ".json";
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(WorkItemStore))
            {
                return new WorkItemStore(collectionFile);
            }
            return null;
        }
    }
}
