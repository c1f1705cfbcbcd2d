// Stand-in for the Windows Update Agent COM library (wuapi.dll, WUApiLib), which exists only on
// Windows. It holds the members that the patch monitor's WindowsUpdate (Framework) calls and
// answers them from a data file that stands for this machine's Windows Update state: the file
// named by the environment variable WUAPI_UPDATES_FILE, else WUApiLib.updates.xml beside this
// assembly.
//
//   <WindowsUpdate AgentVersion="7.9.9600.18970">
//     <Update Id="..." Title="..." IsInstalled="false" ReleaseDate="2024-01-09"
//             Category="Security Updates" CategoryId="0fa1201d-..." Supersedes="id1 id2" />
//     <History UpdateId="..." Result="Failed|Succeeded" Date="2024-01-20T10:00:00Z" />
//     <SearchError>0x8024402C</SearchError>   (optional: every search fails with this HRESULT)
//   </WindowsUpdate>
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
        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new Searcher(Data.Load());
        }

        private class Searcher : IUpdateSearcher, ISearchResult
        {
            private readonly XElement _data;

            public Searcher(XElement data)
            {
                _data = data;
            }

            public bool Online { get; set; }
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

        private class Update : IUpdate
        {
            public Update(XElement u)
            {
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
