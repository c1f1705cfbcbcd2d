/*
 * Pairs a cache identifier with a result size; JsonRpc20Response stores it in CachedResult rather
 * than Result.
 */
namespace TelriLin.Contracts.Rpc
{
    public class JsonRpc20CachedResult
    {
        public string CacheId { get; set; }
        public int ResultSize { get; set; }

        public JsonRpc20CachedResult(string cacheId, int resultSize)
        {
            CacheId = cacheId;
            ResultSize = resultSize;
        }
    }
}
