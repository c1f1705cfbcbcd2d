// Stand-in for the Windows Update Agent COM library (wuapi.dll, WUApiLib), which exists only on
// Windows. It holds the members that the patch monitor's WindowsUpdate (Framework) and the file
// cache diagnostic tool call and answers them from a data file that stands for this
// machine's Windows Update state: the file named by the environment variable WUAPI_UPDATES_FILE,
// else WUApiLib.updates.xml beside this assembly.
//
//   <WindowsUpdate AgentVersion="7.9.9600.18970">
//     <Service Id="..." Url="..." />
//     <Update Id="..." Title="..." IsInstalled="false" ReleaseDate="2024-01-09"
//             Category="Security Updates" CategoryId="0fa1201d-..." Supersedes="id1 id2"
//             Type="Software|Driver" MaxDownloadSize="1234">
//       <KB>5001</KB>
//       <Url>http://127.0.0.1:18300/file.cab</Url>
//     </Update>
//     <History UpdateId="..." Result="Failed|Succeeded" Date="2024-01-20T10:00:00Z" />
//     <SearchError>0x8024402C</SearchError>   (optional: every search fails with this HRESULT)
//   </WindowsUpdate>
//
// A software update's files are its bundled updates (one per Url), a driver's are its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted = 0,
        orcInProgress = 1,
        orcSucceeded = 2,
        orcSucceededWithErrors = 3,
        orcFailed = 4,
        orcAborted = 5
    }

    public enum ServerSelection
    {
        ssDefault = 0,
        ssManagedServer = 1,
        ssWindowsUpdate = 2,
        ssOthers = 3
    }

    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2
    }

    public interface IUpdateService
    {
        string ServiceID { get; }
        string ServiceUrl { get; }
    }

    public interface IUpdateServiceManager
    {
        IEnumerable<IUpdateService> Services { get; }
    }

    public interface IUpdateDownloadContent
    {
        string DownloadUrl { get; }
    }

    public interface IUpdateDownloadContentCollection
    {
        int Count { get; }
        IUpdateDownloadContent this[int index] { get; }
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }

    public interface ICategory
    {
        string Name { get; }
        string CategoryID { get; }
        string Type { get; }
    }

    public interface IUpdate
    {
        string Title { get; }
        IUpdateIdentity Identity { get; }
        bool IsInstalled { get; }
        DateTime LastDeploymentChangeTime { get; }
        IList<ICategory> Categories { get; }
        IList<string> SupersededUpdateIDs { get; }
        UpdateType Type { get; }
        decimal MaxDownloadSize { get; }
        IEnumerable<string> KBArticleIDs { get; }
        IUpdateDownloadContentCollection DownloadContents { get; }
        UpdateCollection BundledUpdates { get; }
    }

    public interface IUpdateHistoryEntry
    {
        IUpdateIdentity UpdateIdentity { get; }
        OperationResultCode ResultCode { get; }
        DateTime Date { get; }
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        string ServiceID { get; set; }
        ServerSelection ServerSelection { get; set; }

        /// <summary>
        /// Criteria "IsInstalled=0" and "IsInstalled=1" select; anything else gives all updates.
        /// </summary>
        ISearchResult Search(string criteria);

        int GetTotalHistoryCount();

        IList<IUpdateHistoryEntry> QueryHistory(int startIndex, int count);
    }

    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> _updates;

        public UpdateCollection(IEnumerable<IUpdate> updates)
        {
            _updates = updates.ToList();
        }

        public int Count { get { return _updates.Count; } }

        public IUpdate this[int index] { get { return _updates[index]; } }

        public IEnumerator GetEnumerator()
        {
            return _updates.GetEnumerator();
        }
    }

    public class UpdateSessionClass
    {
        public int UserLocale { get; set; }

        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new Searcher(Data.Load());
        }

        public IUpdateServiceManager CreateUpdateServiceManager()
        {
            return new ServiceManager(Data.Load());
        }

        private class ServiceManager : IUpdateServiceManager
        {
            public ServiceManager(XElement data)
            {
                Services = data.Elements("Service")
                    .Select(s => (IUpdateService)new Service { ServiceID = (string)s.Attribute("Id"), ServiceUrl = (string)s.Attribute("Url") }).ToList();
            }

            public IEnumerable<IUpdateService> Services { get; private set; }
        }

        private class Service : IUpdateService
        {
            public string ServiceID { get; set; }
            public string ServiceUrl { get; set; }
        }

        private class DownloadContent : IUpdateDownloadContent
        {
            public string DownloadUrl { get; set; }
        }

        private class Searcher : IUpdateSearcher, ISearchResult
        {
            private readonly XElement _data;

            public Searcher(XElement data)
            {
                _data = data;
            }

            public bool Online { get; set; }
            public string ServiceID { get; set; }
            public ServerSelection ServerSelection { get; set; }
            public UpdateCollection Updates { get; private set; }

            public ISearchResult Search(string criteria)
            {
                string error = (string)_data.Element("SearchError");
                if (!string.IsNullOrEmpty(error))
                    throw new COMException("Search failed", Convert.ToInt32(error, 16));
                string c = (criteria ?? "").Replace(" ", "");
                Updates = new UpdateCollection(_data.Elements("Update")
                    .Select(u => (IUpdate)new Update(u))
                    .Where(u => c == "IsInstalled=0" ? !u.IsInstalled : c == "IsInstalled=1" ? u.IsInstalled : true));
                return this;
            }

            public int GetTotalHistoryCount()
            {
                return _data.Elements("History").Count();
            }

            /// <summary>
            /// Newest first, as Windows Update gives them.
            /// </summary>
            public IList<IUpdateHistoryEntry> QueryHistory(int startIndex, int count)
            {
                return _data.Elements("History").Select(h => (IUpdateHistoryEntry)new History(h))
                    .OrderByDescending(h => h.Date).Skip(startIndex).Take(count).ToList();
            }
        }

        private class Identity : IUpdateIdentity
        {
            public string UpdateID { get; set; }
        }

        private class Category : ICategory
        {
            public string Name { get; set; }
            public string CategoryID { get; set; }
            public string Type { get; set; }
        }

        private class Update : IUpdate, IUpdateDownloadContentCollection
        {
            private readonly List<string> _urls;

            public Update(XElement u)
            {
                Type = string.Equals((string)u.Attribute("Type"), "Driver", StringComparison.OrdinalIgnoreCase) ? UpdateType.utDriver : UpdateType.utSoftware;
                MaxDownloadSize = (decimal?)u.Attribute("MaxDownloadSize") ?? 0;
                KBArticleIDs = u.Elements("KB").Select(k => k.Value).ToList();
                _urls = u.Elements("Url").Select(k => k.Value).ToList();
                BundledUpdates = new UpdateCollection(Type == UpdateType.utDriver ? new IUpdate[0]
                    : _urls.Select(url => (IUpdate)new Update(new XElement("Update", new XAttribute("Id", Guid.NewGuid()),
                        new XAttribute("Title", (string)u.Attribute("Title") ?? ""), new XAttribute("Type", "Driver"), new XElement("Url", url)))));
                Identity = new Identity { UpdateID = (string)u.Attribute("Id") };
                Title = (string)u.Attribute("Title");
                IsInstalled = (bool?)u.Attribute("IsInstalled") ?? false;
                LastDeploymentChangeTime = Data.Date((string)u.Attribute("ReleaseDate"));
                Categories = new List<ICategory>
                {
                    new Category { Name = (string)u.Attribute("Category") ?? "Updates", CategoryID = (string)u.Attribute("CategoryId") ?? "", Type = "UpdateClassification" }
                };
                SupersededUpdateIDs = ((string)u.Attribute("Supersedes") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            public string Title { get; private set; }
            public IUpdateIdentity Identity { get; private set; }
            public bool IsInstalled { get; private set; }
            public DateTime LastDeploymentChangeTime { get; private set; }
            public IList<ICategory> Categories { get; private set; }
            public IList<string> SupersededUpdateIDs { get; private set; }
            public UpdateType Type { get; private set; }
            public decimal MaxDownloadSize { get; private set; }
            public IEnumerable<string> KBArticleIDs { get; private set; }
            public IUpdateDownloadContentCollection DownloadContents { get { return this; } }
            public UpdateCollection BundledUpdates { get; private set; }
            public int Count { get { return _urls.Count; } }
            public IUpdateDownloadContent this[int index] { get { return new DownloadContent { DownloadUrl = _urls[index] }; } }
        }

        private class History : IUpdateHistoryEntry
        {
            public History(XElement h)
            {
                UpdateIdentity = new Identity { UpdateID = (string)h.Attribute("UpdateId") };
                ResultCode = (OperationResultCode)Enum.Parse(typeof(OperationResultCode), "orc" + ((string)h.Attribute("Result") ?? "Succeeded"));
                Date = Data.Date((string)h.Attribute("Date"));
            }

            public IUpdateIdentity UpdateIdentity { get; private set; }
            public OperationResultCode ResultCode { get; private set; }
            public DateTime Date { get; private set; }
        }
    }

    /// <summary>
    /// Information about the Windows Update Agent itself: "ProductVersionString" is its version.
    /// </summary>
    public class WindowsUpdateAgentInfoClass
    {
        public object GetInfo(object varInfoIdentifier)
        {
            if ("ProductVersionString".Equals(varInfoIdentifier))
                return (string)Data.Load().Attribute("AgentVersion");
            throw new ArgumentException("Unknown information: " + varInfoIdentifier);
        }
    }

    internal static class Data
    {
        public static XElement Load()
        {
            string file = Environment.GetEnvironmentVariable("WUAPI_UPDATES_FILE");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Path.GetDirectoryName(typeof(Data).Assembly.Location), "WUApiLib.updates.xml");
            return File.Exists(file) ? XElement.Load(file) : new XElement("WindowsUpdate");
        }

        public static DateTime Date(string text)
        {
            return string.IsNullOrEmpty(text) ? DateTime.MinValue
                : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
