// Stand-in for the Windows Update Agent COM library (wuapi.dll, WUApiLib), which does not exist
// outside Windows. It holds the members that the file cache diagnostic tool calls and searches
// the updates listed in a data file: the file named by the environment variable
// WUAPI_UPDATES_FILE, else WUApiLib.updates.xml beside this assembly.
//
//   <WindowsUpdate>
//     <Service Id="..." Url="..." />
//     <Update Id="..." Title="..." Type="Software|Driver" MaxDownloadSize="1234" IsInstalled="false">
//       <KB>5001</KB>
//       <Url>http://127.0.0.1:18300/file.cab</Url>
//     </Update>
//   </WindowsUpdate>
//
// A software update's files are its bundled updates (one per Url), a driver's are its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    public enum ServerSelection
    {
        ssDefault = 0,
        ssManagedServer = 1,
        ssWindowsUpdate = 2,
        ssOthers = 3,
    }

    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2,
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

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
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

    public interface IUpdate
    {
        string Title { get; }
        UpdateType Type { get; }
        decimal MaxDownloadSize { get; }
        IUpdateIdentity Identity { get; }
        IEnumerable<string> KBArticleIDs { get; }
        IUpdateDownloadContentCollection DownloadContents { get; }
        UpdateCollection BundledUpdates { get; }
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
        /// Supports the criteria "IsInstalled=0" and "IsInstalled=1"; any other gives all updates.
        /// </summary>
        ISearchResult Search(string criteria);
    }

    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> _updates;

        public UpdateCollection(IEnumerable<IUpdate> updates) => _updates = updates.ToList();

        public int Count => _updates.Count;

        public IUpdate this[int index] => _updates[index];

        public IEnumerator GetEnumerator() => _updates.GetEnumerator();
    }

    public class UpdateSessionClass
    {
        public int UserLocale { get; set; }

        public IUpdateSearcher CreateUpdateSearcher() => new Searcher(Load());

        public IUpdateServiceManager CreateUpdateServiceManager() => new ServiceManager(Load());

        private static XElement Load()
        {
            string file = Environment.GetEnvironmentVariable("WUAPI_UPDATES_FILE");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(Path.GetDirectoryName(typeof(UpdateSessionClass).Assembly.Location), "WUApiLib.updates.xml");
            return File.Exists(file) ? XElement.Load(file) : new XElement("WindowsUpdate");
        }

        private class ServiceManager : IUpdateServiceManager
        {
            public ServiceManager(XElement data) => Services = data.Elements("Service").Select(s => (IUpdateService)new Service((string)s.Attribute("Id"), (string)s.Attribute("Url"))).ToList();

            public IEnumerable<IUpdateService> Services { get; }
        }

        private class Service : IUpdateService
        {
            public Service(string id, string url)
            {
                ServiceID = id;
                ServiceUrl = url;
            }

            public string ServiceID { get; }
            public string ServiceUrl { get; }
        }

        private class Searcher : IUpdateSearcher, ISearchResult
        {
            private readonly XElement _data;

            public Searcher(XElement data) => _data = data;

            public bool Online { get; set; }
            public string ServiceID { get; set; }
            public ServerSelection ServerSelection { get; set; }
            public UpdateCollection Updates { get; private set; }

            public ISearchResult Search(string criteria)
            {
                string installed = criteria?.Replace(" ", "") == "IsInstalled=1" ? "true" : criteria?.Replace(" ", "") == "IsInstalled=0" ? "false" : null;
                Updates = new UpdateCollection(_data.Elements("Update")
                    .Where(u => installed == null || string.Equals((string)u.Attribute("IsInstalled") ?? "false", installed, StringComparison.OrdinalIgnoreCase))
                    .Select(u => (IUpdate)new Update(u)));
                return this;
            }
        }

        private class Update : IUpdate, IUpdateIdentity, IUpdateDownloadContentCollection, IUpdateDownloadContent
        {
            private readonly List<string> _urls;

            public Update(XElement update)
            {
                UpdateID = (string)update.Attribute("Id");
                Title = (string)update.Attribute("Title");
                Type = string.Equals((string)update.Attribute("Type"), "Driver", StringComparison.OrdinalIgnoreCase) ? UpdateType.utDriver : UpdateType.utSoftware;
                MaxDownloadSize = (decimal?)update.Attribute("MaxDownloadSize") ?? 0;
                KBArticleIDs = update.Elements("KB").Select(k => k.Value).ToList();
                _urls = update.Elements("Url").Select(u => u.Value).ToList();
                BundledUpdates = new UpdateCollection(Type == UpdateType.utDriver ? new IUpdate[0] : _urls.Select(url => (IUpdate)new Update(new XElement("Update",
                    new XAttribute("Id", Guid.NewGuid()), new XAttribute("Title", Title), new XAttribute("Type", "Driver"), new XElement("Url", url)))));
            }

            private Update(string downloadUrl) => DownloadUrl = downloadUrl;

            public string Title { get; }
            public UpdateType Type { get; }
            public decimal MaxDownloadSize { get; }
            public IUpdateIdentity Identity => this;
            public string UpdateID { get; }
            public IEnumerable<string> KBArticleIDs { get; }
            public IUpdateDownloadContentCollection DownloadContents => this;
            public UpdateCollection BundledUpdates { get; }
            public int Count => _urls.Count;
            public IUpdateDownloadContent this[int index] => new Update(_urls[index]);
            public string DownloadUrl { get; }
        }
    }
}
