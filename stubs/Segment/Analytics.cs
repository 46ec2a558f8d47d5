// Stand-in for Segment's analytics client library (no registry serves it). It holds only the
// members QuaveRia.Core calls. Nothing leaves the process: the client keeps every message it is
// sent, in order, so that it can be read back (Client.Messages), and Flush marks them as sent.
using System;
using System.Collections.Generic;
using Segment.Model;

namespace Segment
{
    public static class Analytics
    {
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey)
        {
            // The write key is ignored here, whereas Segment's client keeps it and uses it to
            // authenticate its uploads.
            Client = new Client();
        }

        public static void Dispose()
        {
            if (Client != null) Client.Flush();
            Client = null;
        }
    }

    public class Client
    {
        private readonly object _lock = new object();
        private readonly List<Message> _messages = new List<Message>();

        /// <summary>Number of messages already flushed.</summary>
        public int Flushed { get; private set; }

        public List<Message> Messages
        {
            get { lock (_lock) return new List<Message>(_messages); }
        }

        public void Identify(string userId, Traits traits) { Enqueue("identify", userId, null, traits); }

        public void Track(string userId, string eventName) { Track(userId, eventName, null); }

        public void Track(string userId, string eventName, Properties properties) { Enqueue("track", userId, eventName, properties); }

        public void Page(string userId, string name) { Page(userId, name, null); }

        public void Page(string userId, string name, Properties properties) { Enqueue("page", userId, name, properties); }

        public void Screen(string userId, string name) { Screen(userId, name, null); }

        public void Screen(string userId, string name, Properties properties) { Enqueue("screen", userId, name, properties); }

        public void Flush()
        {
            // Segment's Flush blocks until the queued messages are posted, while this only records
            // how many messages are held so far.
            lock (_lock) Flushed = _messages.Count;
        }

        private void Enqueue(string type, string userId, string name, Dict values)
        {
            lock (_lock)
                _messages.Add(new Message { Type = type, UserId = userId, Name = name, Values = new Dict(values ?? new Dict()), Timestamp = DateTime.UtcNow });
        }
    }

    public class Message
    {
        public string Type { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public Dict Values { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

namespace Segment.Model
{
    public class Dict : Dictionary<string, object>
    {
        public Dict() { }

        public Dict(IDictionary<string, object> values) : base(values) { }
    }

    public class Traits : Dict { }

    public class Properties : Dict { }
}

namespace Segment.Logger
{
    public enum Level
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
