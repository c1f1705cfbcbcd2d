using System;
using System.Collections.Generic;
using System.Linq;
using TelriLin.Contracts.Rpc;

namespace TelriLin.RpcLibrary
{
	/// <summary>
	/// Holds oversized responses by cache id until they are fetched or expire. Every public
	/// member takes the dictionary lock and purges expired entries before returning.
	/// </summary>
	internal class ResponseCache
	{
		private readonly Dictionary<string, ResponseCacheItem> _cache = new Dictionary<string, ResponseCacheItem>();

		internal void Add(string id, JsonRpc20Response response, TimeSpan expiration)
		{
			lock (_cache)
			{
				RemoveExpiredItems();

				// Dictionary.Add throws ArgumentException if this id is already cached and not yet
				// expired.
				_cache.Add(id, new ResponseCacheItem
					               {
						               Response = response, ExpirationDateTime = DateTime.Now.Add(expiration)
					               });
			}
		}

		internal bool Contains(string id)
		{
			lock (_cache)
			{
				RemoveExpiredItems();

				return _cache.ContainsKey(id);
			}
		}

		internal JsonRpc20Response GetCacheItem(string id)
		{
			lock (_cache)
			{
				RemoveExpiredItems();

				// Throws KeyNotFoundException for an unknown id, so callers check Contains first.
				return _cache[id]?.Response;
			}
		}

		internal void Remove(string id)
		{
			lock (_cache)
			{
				if (_cache.ContainsKey(id))
				{
					_cache.Remove(id);
				}

				RemoveExpiredItems();
			}
		}

		private void RemoveExpiredItems()
		{
			//We need to first enumerate to a list, then iterate through this list and act, otherwise the cache would be modified while being enumerated
			_cache.Where(c => c.Value.ExpirationDateTime < DateTime.Now)
			      .Select(c => c.Key)
			      .ToList()
			      .ForEach(id => _cache.Remove(id));
		}

		private class ResponseCacheItem
		{
			public JsonRpc20Response Response { get; set; }
			public DateTime ExpirationDateTime { get; set; }
		}
	}
}
