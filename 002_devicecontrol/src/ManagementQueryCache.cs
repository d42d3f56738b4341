using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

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
        internal QueryCacheResult(ManagementObjectCollection val)
            : base()
        {
            // DateTime.Now is local time, so a clock change can make an entry look older or newer
            // than it is.
            _creationTime = DateTime.Now;
            _result = null;
            _result = val;
        }

        private void OnDispose()
        {
            Cleanup();
        }

        private void OnFinalize()
        {
            Cleanup();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool isOld()
        {
            TimeSpan val = DateTime.Now - _creationTime;
            int result;
            // An entry older than 45 seconds counts as stale.
            if (val.TotalSeconds > 45.0)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            GC.KeepAlive(this);
            return (byte)result != 0;
        }

        internal void Cleanup()
        {
            ManagementObjectCollection val;
            // The field is cleared before disposing, so a second Cleanup call does nothing.
            ManagementObjectCollection val2 = _result;
            if (val2 != null)
            {
                val = val2;
                _result = null;
                if (val != null)
                {
                    ((IDisposable)val).Dispose();
                }
            }
            GC.KeepAlive(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                Cleanup();
            }
            else
            {
                Cleanup();
            }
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
        : base()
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
                using Dictionary<string, QueryCacheResult>.Enumerator enumerator = cache.GetEnumerator();
                KeyValuePair<string, QueryCacheResult> keyValuePair;
                while (enumerator.MoveNext())
                {
                    keyValuePair = enumerator.Current;
                    keyValuePair.Value.Cleanup();
                }
            }
        }
        GC.KeepAlive(this);
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
    {
        if (A_0)
        {
            Cleanup();
        }
        else
        {
            Cleanup();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
