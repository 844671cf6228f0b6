// Stand-in for the host SDK's messaging types (messages, receivers, filters, message ids).
namespace VideoOS.Platform.Messaging
{
    public class Message
    {
        public string MessageId { get; set; }
        public object Data { get; set; }
        public FQID RelatedFQID { get; set; }

        public Message(string messageId)
        {
            MessageId = messageId;
        }

        public Message(string messageId, object data)
        {
            MessageId = messageId;
            Data = data;
        }

        public Message(string messageId, FQID relatedFQID, object data)
        {
            MessageId = messageId;
            RelatedFQID = relatedFQID;
            Data = data;
        }
    }

    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class MessageIdFilter
    {
        public string MessageId { get; }

        public MessageIdFilter(string messageId)
        {
            MessageId = messageId;
        }
    }

    public static class MessageId
    {
        public static class Control
        {
            public const string TriggerCommand = "Control.TriggerCommand";
        }

        public static class Server
        {
            public const string NewEventCommand = "Server.NewEventCommand";
        }
    }
}
