/*
 * Runs a loopback WebSocket endpoint that clients feed with document messages, and answers tracker
 * queries about a process's current document and privacy from that data. Incoming messages land in
 * two static caches. GetDocument and IsPrivate look a message up by process id first, then by
 * mapped, lower-cased process name. A one-second timer starts a new server whenever the current
 * one stops listening.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Timers;
using WebSocketSharp;
using WebSocketSharp.Server;
using Oblatix.ManicTime.Shared;
using System.Collections.Generic;

namespace Plugins.Socket
{

    /// <summary>
    /// The JSON shape each client sends; a null DocumentType, DocumentName or DocumentGroup makes
    /// PrepareDocument derive that value.
    /// </summary>
    public class BrowserMessage
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }

        public string Title { get; set; }

        public bool? IsPrivate { get; set; }

        public string Url { get; set; }

        public string DocumentType { get; set; }

        public string Document { get; set; }

        public string DocumentName { get; set; }

        public string DocumentGroup { get; set; }

    }

    public class DocumentSocketServer
    {
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }

        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        /// <summary>
        /// Lookups here ignore case, so "telegram" and "SKYPE" both resolve to "Telegram Desktop",
        /// which is then lower-cased into the name-cache key.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Telegram", "Telegram Desktop"},
            {"WhatsApp", "Telegram Desktop"},
            {"Viber", "Telegram Desktop"},
            {"Skype", "Telegram Desktop"},
            {"Ayugram", "Telegram Desktop"}
        };

        private WebSocketServer _wss;

        public DocumentSocketServer()
        {
            var timeSpan = new TimeSpan(0, 1, 0);

            // The static caches are replaced each time this constructor runs, so a second instance
            // drops earlier entries.
            DocumentCacheById = new (null as int?, timeSpan, null as int?, null);

            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null as int?, timeSpan, null as int?, null);

            // Every second, Timer_Elapsed checks whether the server is still listening and starts
            // a new one if not.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.AutoReset = true;
            timer.Interval = 1000;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            StartServer();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var browserMessage = GetBrowserMessage(processName, processId);
            if (browserMessage == null)
                return null;

            return PrepareDocument(browserMessage);
        }

        private static DocumentInfo PrepareDocument(BrowserMessage browserMessage)
        {
            // With no DocumentType, the message is treated as a web page. PrepareWebDocument sets
            // the type and calls back here once, and the now non-null type ends the recursion.
            if (browserMessage.DocumentType == null)
                return PrepareWebDocument(browserMessage);

            var documentType = browserMessage.DocumentType;
            var documentName = browserMessage.DocumentName;
            // A name sent by the client wins over a derived one. An unparsable URL yields null, so
            // no document is reported.
            if (documentName == null)
                documentName = GetDocumentName(browserMessage.Document, documentType);
            if (documentName == null)
                return null;

            var documentGroupName = browserMessage.DocumentGroup;
            if (documentGroupName == null)
                documentGroupName = GetDocumentGroupName(documentName, documentType);

            return new DocumentInfo()
            {
                DocumentGroupName = documentGroupName,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = browserMessage.Title
            };
        }

        private static DocumentInfo PrepareWebDocument(BrowserMessage browserMessage)
        {
            // This overwrites fields on the message object it was given.
            browserMessage.Document = browserMessage.Url;
            browserMessage.DocumentType = DocumentTypes.HtmlAddress;

            return PrepareDocument(browserMessage);
        }

        private static string GetDocumentName(string document, string documentType)
        {
            // URLs are normalized by parsing them and printing them back; every other type uses
            // the raw Document text.
            if (documentType == DocumentTypes.HtmlAddress)
            {
                var uri = UriParserHelper.TryParse(document);
                if (uri == null)
                    return null;

                return uri.ToString();
            }
            
            return document;
        }

        private static string GetDocumentGroupName(string documentName, string documentType)
        {
            switch (documentType)
            {
                case DocumentTypes.HtmlAddress:
                {
                    var uri = UriParserHelper.TryParse(documentName);
                    if (uri == null)
                        return null;

                    return uri.Host;
                }
                // Chat names are grouped by their last path segment, so "a/b/room" gives "room".
                case DocumentTypes.Chat:
                    return Path.GetFileName(documentName);
                default:
                    return documentName;
            }
        }

        public static bool? IsPrivate(string processName, int? processId)
        {
            var browserMessage = GetBrowserMessage(processName, processId);
            if (browserMessage == null)
                return null;

            // Returns null both when nothing is cached and when the message left IsPrivate unset.
            return browserMessage.IsPrivate;
        }

        private static BrowserMessage GetBrowserMessage(string processName, int? processId)
        {
            var document = DocumentCacheById.GetValueOrDefault(processId);
            if (document == null)
                document = DocumentCacheByProcessName.GetValueOrDefault((_mapProcessNames.GetValueOrDefault(processName.ToLower()) ?? processName).ToLower());
            return document;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_wss.IsListening)
                StartServer();
        }

        private void StartServer()
        {
            int port = 55123;
            string path = "/browser";

            _wss = new WebSocketServer($"ws://127.0.0.1:" + port);
            // Each library log entry is wrapped in an Exception and written to the application
            // debug log.
            _wss.Log.Output = new Action<WebSocketSharp.LogData, string>((x, x1) => ApplicationLog.WriteDebug(new Exception(x.ToString())));
            _wss.AddWebSocketService<DocumentExtension>(path);
            _wss.Start();
        }
    }
}
