using System.Collections.Generic;
using System.IO;

namespace PseudoStreamHandler
{
    public class StreamData
    {
        private Dictionary<int, MemoryStream> _ref = new Dictionary<int, MemoryStream>();

        public MemoryStream this[string key] // param : path and query
        {
            get
            {
                MemoryStream stream;
                return _ref.TryGetValue(key.GetHashCode(), out stream) ? stream : null;
            }
        }

        public MemoryStream Add(string key)
        {
            MemoryStream retVal = new MemoryStream();
            _ref[key.GetHashCode()] = retVal;
            return retVal;
        }
    }

    public class StreamCache
    {
        public static readonly object SyncObject = new object();
        private static StreamCache _instance = null;
        private Dictionary<int, StreamData> _cache = new Dictionary<int, StreamData>();

        private StreamCache()
        { }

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
                StreamData data;
                return _cache.TryGetValue(key.GetHashCode(), out data) ? data : null;
            }
        }

        public StreamData Add(string key)
        {
            StreamData retVal = new StreamData();
            _cache[key.GetHashCode()] = retVal;
            return retVal;
        }
    }
}
