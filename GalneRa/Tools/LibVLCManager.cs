using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;

namespace GalneRa.Tools
{
    /// <summary>
    /// Keeps one ThreadSafeLibVlc per channel, made on first request from this manager's own
    /// LibVLC options. Renew disposes the channel's instance and its LibVLC and makes a new one.
    /// </summary>
    public class LibVLCManager
    {
        private readonly Func<LibVLC> _createLibVlc;
        private readonly Dictionary<int, ThreadSafeLibVlc> _instances = new Dictionary<int, ThreadSafeLibVlc>();

        public LibVLCManager(Func<LibVLC> createLibVlc) => _createLibVlc = createLibVlc;

        public ThreadSafeLibVlc GetInstanceForChannel(int channelIndex, bool renew)
        {
            lock (_instances)
            {
                if (renew && _instances.Remove(channelIndex, out var old))
                {
                    var libVlc = old.CreateLibvlc();
                    old.Dispose();
                    libVlc.Dispose();
                }
                if (!_instances.TryGetValue(channelIndex, out var instance))
                {
                    instance = new ThreadSafeLibVlc(_createLibVlc());
                    _instances[channelIndex] = instance;
                }
                return instance;
            }
        }
    }

    // 回放
    public class LibVLCBackManager : LibVLCManager
    {
        public LibVLCBackManager(Func<LibVLC> createLibVlc) : base(createLibVlc) { }
    }

    // 录像
    public class LibVLCRecordManager : LibVLCManager
    {
        public LibVLCRecordManager(Func<LibVLC> createLibVlc) : base(createLibVlc) { }
    }
}
