namespace FileCacheServiceAgent.Update.Objects
{
    public class CachedSharedComponent
    {
        public string GUID { get; }
        public string Name { get; }
        public string SharedComponentID { get; }

        public string DetailsUrl { get; }

        public CachedSharedComponent(string GUID, string Name, string SharedComponentID, string detailsUrl)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.SharedComponentID = SharedComponentID;
            DetailsUrl = detailsUrl;
        }
    }
}
