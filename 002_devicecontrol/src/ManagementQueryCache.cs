using System;
using System.Collections.Generic;
using System.Management;

/// <summary>
/// Caches WMI query results per query text for up to 45 seconds. Cached collections are shared
/// among callers and disposed only by this cache.
/// </summary>
internal class ManagementQueryCache : IDisposable
{
    private class QueryCacheResult : IDisposable
    {
        private DateTime _creationTime;
        private ManagementObjectCollection _result;
        internal ManagementObjectCollection Result => _result;
        internal QueryCacheResult(ManagementObjectCollection result)
        {
            // DateTime.Now is local time, so a clock change can make an entry look older or newer
            // than it is.
            _creationTime = DateTime.Now;
            _result = result;
        }

        private void OnDispose()
        {
            Cleanup();
        }

        private void OnFinalize()
        {
            Cleanup();
        }

        internal bool isOld()
        {
            // An entry older than 45 seconds counts as stale.
            bool old = (DateTime.Now - _creationTime).TotalSeconds > 45.0;
            GC.KeepAlive(this);
            return old;
        }

        internal void Cleanup()
        {
            // The field is cleared before disposing, so a second Cleanup call does nothing.
            ManagementObjectCollection result = _result;
            if (result != null)
            {
                _result = null;
                result.Dispose();
            }
            GC.KeepAlive(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Cleanup();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    private object _objectLock = new object();
    private Dictionary<string, QueryCacheResult> _cache = new Dictionary<string, QueryCacheResult>();

    internal ManagementQueryCache()
    {
    }

    private void OnDispose()
    {
        Cleanup();
    }

    private void OnFinalize()
    {
        Cleanup();
    }

    internal ManagementObjectCollection Get(string query)
    {
        // Keys are upper-cased, so queries that differ only in letter case share one entry.
        string key = query.ToUpperInvariant();
        lock (_objectLock)
        {
            Dictionary<string, QueryCacheResult> cache = _cache;
            if (cache != null && cache.TryGetValue(key, out QueryCacheResult value) && value != null)
            {
                // A stale entry is disposed and removed from the map, and null is returned so
                // the caller runs the query again. A null return also covers a miss and a cache
                // that has already been cleaned up.
                if (value.isOld())
                {
                    value.Cleanup();
                    _cache.Remove(key);
                }
                else
                {
                    ManagementObjectCollection result = value.Result;
                    GC.KeepAlive(this);
                    return result;
                }
            }
            GC.KeepAlive(this);
            return null;
        }
    }

    /// <summary>
    /// Stores the result of a query, replacing an entry under the same key. From then on the cache
    /// owns it. Nothing is stored once the cache has been cleaned up.
    /// </summary>
    internal void Add(string query, ManagementObjectCollection result)
    {
        string key = query.ToUpperInvariant();
        lock (_objectLock)
        {
            if (_cache != null)
            {
                _cache[key] = new QueryCacheResult(result);
            }
        }
    }

    private void Cleanup()
    {
        lock (_objectLock)
        {
            Dictionary<string, QueryCacheResult> cache = _cache;
            if (cache != null)
            {
                // The map is set to null first, so later Get calls see no cache and return null
                // instead of handing out disposed collections.
                _cache = null;
                foreach (QueryCacheResult result in cache.Values)
                {
                    result.Cleanup();
                }
            }
        }
        GC.KeepAlive(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        Cleanup();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
