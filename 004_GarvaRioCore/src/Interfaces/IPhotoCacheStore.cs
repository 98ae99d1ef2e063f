/*
 * Contract that maps a user Guid to a cache file path, returned as a string.
 */
namespace GarvaRio.Core.Interfaces;

public interface IPhotoCacheStore
{
    string GetCacheFilePath(System.Guid userId);
}
