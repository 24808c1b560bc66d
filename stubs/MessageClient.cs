// Stand-in for the telemetry message client library, which no registry serves. Messages are JSON
// texts kept in one store file in MarshalHelper.DatabaseFolder and posted in batches to the
// configured endpoint, signed with the secret key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Dell.Pla.Common;
using Dell.Pla.Azure.MessageClient.Marshal.Model;

namespace Dell.Pla.Common
{
    public class MessageClientConfiguration
    {
        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public string WebSvcEndPoint { get; set; }
        public string WebSvcPath { get; set; }
    }
}

namespace Dell.Pla.Azure.MessageClient.Marshal.Model
{
    public enum StatusCodes
    {
        Queued,
        MessageSent,
    }
}

namespace Dell.Pla.Azure.MessageClient
{
    public static class MessageClient
    {
        public static JObject MinimumMessage(Guid messageId, string apiKey, int eventId)
        {
            return new JObject { ["MessageId"] = messageId, ["ApiKey"] = apiKey, ["EventId"] = eventId };
        }
    }

    public static class MessageTransformer
    {
        public static JObject MessageToFields(JObject message)
        {
            return (JObject)message.DeepClone();
        }

        public static void FieldsUpdate(JObject fields, string name, string value)
        {
            fields[name] = value;
        }

        public static string FieldsToMessage(JObject fields)
        {
            return fields.ToString(Formatting.None);
        }
    }
}

namespace Dell.Pla.Azure.MessageClient.Marshal
{
    class StoredMessage
    {
        public Guid Id { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public StatusCodes Status { get; set; }
        /// <summary>UTC time of the last change of Status.</summary>
        public DateTime Updated { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The local message store. One lock serves every instance, because they share the file.
    /// </summary>
    public class MarshalHelper
    {
        public static string DatabaseFolder { get; set; }

        static readonly object _storeLock = new object();

        static string StorePath
        {
            get { return Path.Combine(DatabaseFolder, "TelemetryMessages.json"); }
        }

        public void ForceDbToExist()
        {
            lock (_storeLock)
            {
                Directory.CreateDirectory(DatabaseFolder);
                if (!File.Exists(StorePath))
                {
                    File.WriteAllText(StorePath, "[]");
                }
            }
        }

        static List<StoredMessage> Load()
        {
            return JsonConvert.DeserializeObject<List<StoredMessage>>(File.ReadAllText(StorePath));
        }

        static void Change(Action<List<StoredMessage>> change)
        {
            lock (_storeLock)
            {
                var messages = Load();
                change(messages);
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(messages, Formatting.Indented));
            }
        }

        public void DeleteOldMessagesByStatusCode(StatusCodes statusCode, TimeSpan age)
        {
            DateTime before = DateTime.UtcNow - age;
            Change(messages => messages.RemoveAll(m => m.Status == statusCode && m.Updated < before));
        }

        public void QueueMessage(Guid messageId, string message)
        {
            Change(messages => messages.Add(new StoredMessage { Id = messageId, Status = StatusCodes.Queued, Updated = DateTime.UtcNow, Message = message }));
        }

        /// <summary>Messages are kept in the order they were queued.</summary>
        internal List<StoredMessage> OldestQueued(int count)
        {
            lock (_storeLock)
            {
                return Load().Where(m => m.Status == StatusCodes.Queued).Take(count).ToList();
            }
        }

        internal void MarkSent(List<StoredMessage> sent)
        {
            var ids = new HashSet<Guid>(sent.Select(m => m.Id));
            Change(messages =>
            {
                foreach (var m in messages.Where(m => ids.Contains(m.Id)))
                {
                    m.Status = StatusCodes.MessageSent;
                    m.Updated = DateTime.UtcNow;
                }
            });
        }
    }

    public class MarshaledClient
    {
        readonly MessageClientConfiguration _configuration;
        readonly object _sendLock = new object();
        Timer _timer;

        public MarshaledClient(MessageClientConfiguration configuration)
        {
            _configuration = configuration;
            MarshalHelper = new MarshalHelper();
        }

        public MarshalHelper MarshalHelper { get; private set; }
        public int SendMessageBatchSize { get; set; } = 100;
        public int SendMessageIntervalSeconds { get; set; } = 3600;

        /// <summary>
        /// Posts up to SendMessageBatchSize queued messages, oldest first, as one JSON array with the
        /// API key and an HMAC-SHA256 signature of the body; they are marked sent only on a 2xx
        /// answer, and any failure leaves them queued for the next run.
        /// </summary>
        public void ProcessMessages()
        {
            lock (_sendLock)
            {
                try
                {
                    var batch = MarshalHelper.OldestQueued(SendMessageBatchSize);
                    if (batch.Count == 0)
                    {
                        return;
                    }

                    string body = new JArray(batch.Select(m => JToken.Parse(m.Message))).ToString(Formatting.None);
                    using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_configuration.SecretKey)))
                    using (var web = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        web.Headers[HttpRequestHeader.ContentType] = "application/json";
                        web.Headers["ApiKey"] = _configuration.ApiKey;
                        web.Headers["Signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
                        web.UploadString(_configuration.WebSvcEndPoint + _configuration.WebSvcPath, "POST", body);
                    }
                    MarshalHelper.MarkSent(batch);
                }
                catch (Exception)
                {
                }
            }
        }

        public void ScheduleStart()
        {
            var interval = TimeSpan.FromSeconds(SendMessageIntervalSeconds);
            _timer = new Timer(state => ProcessMessages(), null, interval, interval);
        }

        public void ScheduleStop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
