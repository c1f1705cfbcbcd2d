/*
 * Read-only record of a cached shared component; every value is set once by the constructor.
 */
namespace FileCacheServiceAgent.Update.Objects
{
    public class CachedSharedComponent
    {
        public string GUID { get; }
        public string Name { get; }
        public string SharedComponentID { get; }

        public string DetailsUrl { get; }

        /// <summary>
        /// Parameters map by position, not by name: componentId goes to GUID, friendlyName to Name,
        /// componentName to SharedComponentID.
        /// </summary>
        public CachedSharedComponent(string componentId, string friendlyName, string componentName, string relativeDetailsPath)
        {
            GUID = componentId;
            Name = friendlyName;
            SharedComponentID = componentName;
            DetailsUrl = relativeDetailsPath;
        }
    }
}
