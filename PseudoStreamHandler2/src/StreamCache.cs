/*
 * Tracks transcoded files per source. StreamCache is a process-wide singleton that maps a source's
 * relative path to a StreamData. Each StreamData keeps up to two transcode paths, keyed by path
 * and query. Dropping a path by eviction, re-adding or disposal raises Remove so a subscriber can
 * delete the file. Entries are keyed only by string hash codes, so keys with equal hash codes
 * share one entry. The shown callers use both classes only inside lock (SyncObject).
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PseudoStreamHandler2
{
    public class StreamDataEventArgs : EventArgs
    {
        public string Path = string.Empty;
        public StreamDataEventArgs(string path) { Path = path; }
    }

    public class StreamData : IDisposable
    {
        public event EventHandler<StreamDataEventArgs> Remove;

        /// <summary>
        /// Key hashes in insertion order, oldest first; _ref maps each hash to its file path.
        /// </summary>
        private LinkedList<int> _list = new LinkedList<int>();
        private Dictionary<int, string> _ref = new Dictionary<int, string>();

        public StreamData()
        { }
        ~StreamData()
        { Dispose(); }

        public string this[string key] // param : hash of path and query
        {
            get
            {
                int code = key.GetHashCode();
                if (_ref.ContainsKey(code))
                {
                    return _ref[code];
                }

                return null;
            }
        }

        /// <summary>
        /// Stores newPath for key and keeps at most two entries. With A and B stored, adding C
        /// removes A from both collections, raises Remove for A's file and leaves B then C.
        /// </summary>
        public string Add(string key, string newPath)
        {
            int code = key.GetHashCode();

            if(_ref.ContainsKey(code))
            {
                // transcoded again: the former file goes, and the entry moves to the end without taking another's place
                OnRemove(_ref[code]);
                _list.Remove(code);
            }

            int lastCode = -1;
            if(_list.Count > 1) // Cache 2 object
            {
                lastCode = _list.First.Value;
                _list.RemoveFirst();
            }
            _list.AddLast(code);

            // A value of -1 means nothing was evicted.
            if (lastCode != -1)
            {
                OnRemove(_ref[lastCode]);
                _ref[lastCode] = null;
                _ref.Remove(lastCode);
            }

            _ref[code] = newPath;

            return newPath;
        }

        private void OnRemove(string v)
        {
            if (Remove != null)
            {
                Remove(this, new StreamDataEventArgs(v));
            }
        }

        /// <summary>
        /// Raises Remove for every stored path, so subscribers can delete all the files before the
        /// maps are emptied.
        /// </summary>
        public void Dispose()
        {
            _list.Clear();

            foreach (KeyValuePair<int, string> kv in _ref)
            {
                OnRemove(kv.Value);
            }

            _ref.Clear();
        }
    }

    public class StreamCache : IDisposable
    {
        public static readonly object SyncObject = new object();
        private static StreamCache _instance = null;
        IDictionary<int, StreamData> _cache = new Dictionary<int, StreamData>();

        private StreamCache()
        { }
        ~StreamCache()
        { Dispose(); }

        /// <summary>
        /// Created on first read; the getter takes no lock of its own.
        /// </summary>
        public static StreamCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new StreamCache();
                }
                return _instance;
            }
        }

        public StreamData this[string key] // param : relative path of the resource
        {
            get
            {
                int code = key.GetHashCode();
                if (_cache.ContainsKey(code))
                {
                    return _cache[code];
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the existing StreamData for key or creates an empty one, so calling it twice
        /// yields the same object.
        /// </summary>
        public StreamData Add(string key)
        {
            StreamData retVal = null;

            int code = key.GetHashCode();
            if (!_cache.ContainsKey(code))
            {
                retVal = new StreamData();
                _cache.Add(code, retVal);
            }
            else
            {
                retVal = _cache[code];
            }

            return retVal;
        }

        /// <summary>
        /// Disposing the entry raises Remove for each of its files before the entry is dropped.
        /// </summary>
        public void Remove(string key)
        {
            int code = key.GetHashCode();

            if (_cache.ContainsKey(code))
            {
                _cache[code].Dispose();
                _cache.Remove(code);
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<int, StreamData> kv in _cache)
            {
                kv.Value.Dispose();
            }
            _cache.Clear();
        }
    }
}
