// Stand-in for the host SDK's event data types (event groups, event types, raised events).
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Data
{
    public class EventGroup
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
    }

    public class EventType
    {
        public Guid ID { get; set; }
        public Guid GroupID { get; set; }
        public Guid DefaultSourceKind { get; set; }
        public List<Guid> SourceKinds { get; set; }
        public string Message { get; set; }
    }

    public class BaseEvent
    {
        public EventHeader EventHeader { get; set; }
    }

    public class EventHeader
    {
        public Guid ID { get; set; }
        public DateTime Timestamp { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public EventSource Source { get; set; }
    }

    public class EventSource
    {
        public FQID FQID { get; set; }
        public string Name { get; set; }
    }
}
