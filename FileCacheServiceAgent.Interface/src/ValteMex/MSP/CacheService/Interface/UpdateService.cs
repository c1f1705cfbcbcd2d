/*
 * Empty subclass that exposes the same UpdateService operations under another namespace.
 */
using FileCacheServiceAgent.Interface;

namespace ValteMex.MSP.CacheService.Interface
{
    public class UpdateService : FileCacheServiceAgent.Interface.UpdateService
    {
    }
}
