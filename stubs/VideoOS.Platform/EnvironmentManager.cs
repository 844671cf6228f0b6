// Stand-in for the host SDK's environment manager: log, in-process messaging and licence manager.
using System;
using System.Collections.Generic;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public enum EnvironmentType
    {
        Normal,
        Builder,
        Service
    }

    public class EnvironmentManager
    {
        private class Receiver
        {
            public MessageReceiver Handler;
            public MessageIdFilter Filter;
        }

        private readonly List<Receiver> _receivers = new List<Receiver>();
        private readonly License.LicenseManager _licenseManager = new License.LicenseManager();

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public EnvironmentType EnvironmentType { get; set; } = EnvironmentType.Normal;

        public License.LicenseManager LicenseManager
        {
            get { return _licenseManager; }
        }

        public void Log(bool error, string source, string message)
        {
            Console.WriteLine("{0} [{1}] {2}", error ? "ERROR" : "LOG", source, message);
        }

        public object RegisterReceiver(MessageReceiver handler, MessageIdFilter filter)
        {
            var receiver = new Receiver { Handler = handler, Filter = filter };
            lock (_receivers)
            {
                _receivers.Add(receiver);
            }
            return receiver;
        }

        public void UnRegisterReceiver(object token)
        {
            lock (_receivers)
            {
                _receivers.Remove(token as Receiver);
            }
        }

        public object SendMessage(Message message)
        {
            return SendMessage(message, null);
        }

        /// <summary>
        /// Calls, on the caller's thread, every handler whose filter names the message's id; the
        /// last non-null answer is returned.
        /// </summary>
        public object SendMessage(Message message, FQID destination)
        {
            Receiver[] receivers;
            lock (_receivers)
            {
                receivers = _receivers.ToArray();
            }
            object result = null;
            foreach (var receiver in receivers)
            {
                if (receiver.Filter != null && receiver.Filter.MessageId == message.MessageId)
                {
                    result = receiver.Handler(message, destination, null) ?? result;
                }
            }
            return result;
        }
    }
}
