/*
 * Queues telemetry events for a message client that sends them in timed batches. SetServer and
 * SetSendMessageIntervalSeconds change static fields that Initialize reads only once, when the
 * client is built, so they take effect only if called before the first SendMessage. SendMessage
 * builds the client lazily through CheckInitialize. It turns an event ID, optional key/value
 * metadata and a UTC timestamp into a message and places it in the client's local queue.
 * Exceptions never reach callers: SendMessage returns false and keeps the exception text for
 * GetLastError, and Shutdown stops the client's schedule.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Dell.Pla.Common;
using Dell.Pla.Azure.MessageClient;
using Dell.Pla.Azure.MessageClient.Marshal;

namespace SmartByteTelemetry
{
    class DellTelemetryWrapper
    {
        /// <summary>
        /// One client shared by every static method; it stays null until Initialize succeeds.
        /// </summary>
        static MarshaledClient _client = null;

        static string _strPROD_ApiKey = @"YOUR_PROD_API_KEY";
        static string _strPROD_SecretKey = @"YOUR_PROD_SECRET_KEY";
        static string _strPROD_WebSvcEndPoint = @"https://events-live.example";

        static string _strTEST_ApiKey = @"YOUR_TEST_API_KEY";
        static string _strTEST_SecretKey = @"YOUR_TEST_SECRET_KEY";
        static string _strTEST_WebSvcEndPoint = @"https://events-staging.example";

        /// <summary>
        /// The active settings start with the production values, and SetServer always replaces all
        /// three together.
        /// </summary>
        static string _strApiKey = _strPROD_ApiKey;
        static string _strSecretKey = _strPROD_SecretKey;
        static string _strWebSvcEndPoint = _strPROD_WebSvcEndPoint;

        /// <summary>
        /// Initialize copies these into the client: 3600 seconds is one hour between send cycles,
        /// with up to 1000 messages per batch.
        /// </summary>
        static int _iSendMessageIntervalSeconds = 3600;
        static int _iBatchSizeToSendPerInterval = 1000;

        /// <summary>
        /// These numbers are cast to int, sent as the event ID of each message and printed in the
        /// form's log legend. They are not sequential, so changing one changes what is reported for
        /// that event.
        /// </summary>
        public enum eEventID
        {
            FirstRun = 25,
            Uninstall = 37,
            SmartByte_AppLaunched = 8,
            SmartByte_SettingsChanged = 40,
            Over90BandwidthPercentUsage = 38,
        }

        /// <summary>
        /// This has an effect only before the client exists, because Initialize reads the three
        /// active fields just once.
        /// </summary>
        static public void SetServer(bool bTestServer)
        {
            if (bTestServer)
            {
                _strApiKey = _strTEST_ApiKey;
                _strSecretKey = _strTEST_SecretKey;
                _strWebSvcEndPoint = _strTEST_WebSvcEndPoint;
            }
            else
            {
                _strApiKey = _strPROD_ApiKey;
                _strSecretKey = _strPROD_SecretKey;
                _strWebSvcEndPoint = _strPROD_WebSvcEndPoint;
            }
             
        }

        static private void Initialize()
        {
            _client = new MarshaledClient(new MessageClientConfiguration
            {
                ApiKey = _strApiKey,
                SecretKey = _strSecretKey,
                WebSvcEndPoint = _strWebSvcEndPoint,
                WebSvcPath = ""
            });

            if (_client != null)
            {
                // The folder is set on the static helper before ForceDbToExist, so the message
                // store is created under the temp path.
                MarshalHelper.DatabaseFolder = Path.GetTempPath();
                _client.MarshalHelper.ForceDbToExist();
                // Sent messages older than one second are removed, and ProcessMessages is called
                // once before the batch size and interval are applied and ScheduleStart begins the
                // schedule.
                _client.MarshalHelper.DeleteOldMessagesByStatusCode(Dell.Pla.Azure.MessageClient.Marshal.Model.StatusCodes.MessageSent, new TimeSpan(0, 0, 0, 1));
                _client.ProcessMessages();

                _client.SendMessageBatchSize = _iBatchSizeToSendPerInterval;
                _client.SendMessageIntervalSeconds = _iSendMessageIntervalSeconds;

                _client.ScheduleStart();
            }
        }

        static public void SetSendMessageIntervalSeconds(int iSendMessageIntervalSeconds)
        {
            _iSendMessageIntervalSeconds = iSendMessageIntervalSeconds;
        }

        static public int GetSendMessageIntervalSeconds()
        {
            return _iSendMessageIntervalSeconds;
        }

        static public void Shutdown()
        {
            if (_client != null)
            {
                _client.ScheduleStop();
            }
        }

        /// <summary>
        /// Returns true once a client exists. If Initialize throws, the exception is rethrown to
        /// SendMessage, which records it and returns false.
        /// </summary>
        static private bool CheckInitialize()
        { 
            if (_client == null)
            {
                try
                {
                    Initialize();
                }
                catch (Exception)
                {
                    // A client whose setup failed is dropped, so the next call sets it up again.
                    _client = null;
                    throw;
                }
            }
            return _client != null;
        }

        /// <summary>
        /// This holds only the latest failure and is never cleared on success, so it can describe
        /// an earlier failed call.
        /// </summary>
        static private string _strLastError = null;

        static public bool SendMessage(eEventID eventId, Dictionary<string, string> dictMettaData)
        {
            bool bRetVal = false;
            try
            {
                if (CheckInitialize())
                {
                    // The same GUID identifies the message and keys its queue entry.
                    var messageId = Guid.NewGuid();

                    var message = MessageClient.MinimumMessage(messageId, _strApiKey, (int)eventId);

                    var fields = MessageTransformer.MessageToFields(message);

                    if (dictMettaData != null)
                    {
                        foreach (var kp in dictMettaData)
                        {
                            MessageTransformer.FieldsUpdate(fields, kp.Key, kp.Value);
                        }
                    }

                    // This is set after the metadata loop, so it is the last update to the TS
                    // field, in the form yyyy-MM-dd HH:mm:ss.fff in UTC.
                    MessageTransformer.FieldsUpdate(fields, "TS", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                    string strMsg = MessageTransformer.FieldsToMessage(fields);

                    _client.MarshalHelper.QueueMessage(messageId, strMsg);
                    // True means the message was placed in the local queue; sending is left to the
                    // client's schedule.
                    bRetVal = true;
                }
            }
            catch (Exception ex)
            {
                _strLastError = ex.ToString();
            }

            return bRetVal;
        }

        static public string GetLastError()
        {
            return _strLastError;
        }
    }
}
