using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using RenvaLia.Sync;
using RenvaLia.Sync.Exceptions;
using log4net;
using Newtonsoft.Json;

namespace RenvaLia.Journal
{
    /// <summary>
    /// A journal kept in an MSMQ queue: each entry is a message whose body is the entry's JSON; completing the
    /// entry receives (removes) its message.
    /// </summary>
    public class MessageQueueJournal : IJournal
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MessageQueueJournal));

        private readonly MessageQueue queue;

        public event JournalEntryAddedEventHandler EntryAddedEvent;
        public event JournalEntryCompletedEventHandler EntryCompletedEvent;

        private MessageQueueJournal(MessageQueue queue)
        {
            this.queue = queue;
            this.queue.Formatter = new XmlMessageFormatter(new[] { typeof(string) });
            this.queue.MessageReadPropertyFilter.SetAll();
        }

        /// <summary>
        /// Opens the queue of the given path, creating it if needed.
        /// </summary>
        /// <param name="cleanStart">whether the entries of a previous run are discarded</param>
        public static MessageQueueJournal Create(string queuePath, bool cleanStart)
        {
            return Execute(() =>
            {
                var queue = MessageQueue.Exists(queuePath) ? new MessageQueue(queuePath) : MessageQueue.Create(queuePath);
                if (cleanStart)
                {
                    queue.Purge();
                }
                return new MessageQueueJournal(queue);
            });
        }

        public bool AddEntry(JournalEntry entry)
        {
            Execute(() => { queue.Send(JsonConvert.SerializeObject(entry), entry.MessageId.ToString()); return true; });
            LOG.Info($"Enqueued entry: {entry}");

            EntryAddedEvent?.Invoke(entry);
            return true;
        }

        public IList<JournalEntry> GetAllEntries()
        {
            return Execute(() => queue.GetAllMessages())
                .Select(message => new JournalEntry(
                    JsonConvert.DeserializeObject<JournalEntry>((string)message.Body),
                    e =>
                    {
                        Execute(() => queue.ReceiveById(message.Id));
                        EntryCompletedEvent?.Invoke(e);
                    }))
                .ToList();
        }

        public bool IsEmpty()
        {
            return Execute(() => queue.GetAllMessages().Length == 0);
        }

        public void Dispose()
        {
            queue.Dispose();
        }

        private static T Execute<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (MessageQueueException e)
            {
                throw new MessageQueueUnavailableException(e);
            }
        }
    }

    /// <summary>
    /// The MSMQ service failed; the journal reader retries for a while, then the drive reports the service as down.
    /// </summary>
    public class MessageQueueUnavailableException : Exception, IJournalUnavailableException
    {
        public MessageQueueUnavailableException(MessageQueueException cause) : base(cause.Message, cause)
        {
            ErrorLabel = cause.MessageQueueErrorCode.ToString();
        }

        public string ErrorLabel { get; }

        public JournalProvider JournalProvider => JournalProvider.MSMQ;

        public bool isRetriable()
        {
            return true;
        }
    }
}
