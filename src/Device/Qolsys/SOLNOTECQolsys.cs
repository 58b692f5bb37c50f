/*
 * Keeps one auto-reconnecting TLS link to an alarm panel, splits the received bytes into
 * newline-delimited lines and passes them through a queue to one handler that parses the JSON and
 * dispatches on its event and type. On each connect it requests the summary and arms a timer, and
 * if no summary arrives before the timer fires, the token is reported invalid once. The summary
 * creates or refreshes partitions and their zones, which are kept by id in two dictionaries
 * guarded by the partitionDict lock, and reports them to the host as added or updated between
 * begin and end callbacks. Later info, update and alarm events change single zones or partitions
 * and republish partition status. A disconnect marks everything unavailable, and checkLogin uses a
 * separate throwaway connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Device.Qolsys
{
    public class SOLNOTECQolsys : SOLNOTECBaseActions
    {
        /// <summary>
        /// Used whenever a caller passes a port outside 1..65535, in both Link and checkLogin.
        /// </summary>
        public const int defaultPort = 12345;
        public const string cManufacturer = "Qolsys";

        /// <summary>
        /// Limit on decoded characters waiting for a newline; when it is exceeded, the oldest
        /// characters are dropped so that only the newest maxReadBufferSize remain.
        /// </summary>
        private const int maxReadBufferSize = 1024 * 1024;
        /// <summary>
        /// Shared by the post-connect summary deadline and the checkLogin wait; both multiply it by
        /// 1000.
        /// </summary>
        private const int offlineProbeTimeoutSeconds = 10;

        /// <summary>
        /// Serializes changes to testing and onConsole with the trace hook handed to tcpClient, so
        /// the two never disagree.
        /// </summary>
        private readonly object consoleGate = new object();
        /// <summary>
        /// Because this client reconnects on its own, OnTcpConnected and OnTcpDisconnected can run
        /// many times during the object's life.
        /// </summary>
        private readonly SOLNOTECTcp tcpClient = new SOLNOTECTcp
        {
            autoReconnect = true,
            useTls = true,
            heartbeatInterval = 60,
            heartbeatTimeout = 15
        };
        /// <summary>
        /// Decouples the socket callback from JSON handling: OnTcpRx enqueues complete lines and
        /// OnQueueMessage consumes them in order.
        /// </summary>
        private readonly PCQueue<string> rxQueue = new PCQueue<string>("queueName", ThreadPriority.Normal, 1000);
        /// <summary>
        /// The partitionDict lock also guards zoneDict, availabilityTimer, availabilityGeneration
        /// and bootComplete.
        /// </summary>
        private readonly Dictionary<int, QolsysPartition> partitionDict = new Dictionary<int, QolsysPartition>();
        private readonly Dictionary<int, QolsysZone> zoneDict = new Dictionary<int, QolsysZone>();
        private readonly StringBuilder rxBuffer = new StringBuilder();
        /// <summary>
        /// A stateful decoder, so a multi-byte character split across two chunks still decodes
        /// correctly; it is reset on every connect.
        /// </summary>
        private readonly Decoder utf8 = Encoding.UTF8.GetDecoder();

        private SOLNOTECTimer availabilityTimer;
        /// <summary>
        /// Incremented on each connect; each timer callback captures the value current at its
        /// creation and does nothing if a newer connect has happened since.
        /// </summary>
        private int availabilityGeneration = 0;
        private bool bootComplete = false;
        private bool testing = false;
        /// <summary>
        /// Ensures onInvalidToken fires at most once until Link is called with different settings.
        /// </summary>
        private bool invalidTokenFired = false;
        /// <summary>
        /// Volatile because it is read without a lock from socket, queue and timer callbacks.
        /// </summary>
        private volatile bool online = false;
        private volatile bool destroying = false;

        private string host = string.Empty;
        private int portNumber = defaultPort;
        private string token = string.Empty;

        public SOLNOTECQolsys()
        {
            this.tcpClient.onException = FireException;
            this.tcpClient.onInvalidAddress = OnTcpFailure;
            this.tcpClient.onTlsFailed = OnTcpTlsFailure;
            this.tcpClient.onConnected = OnTcpConnected;
            this.tcpClient.onDisconnected = OnTcpDisconnected;
            this.tcpClient.onHeartbeat = OnTcpHeartbeat;
            this.tcpClient.onRx = OnTcpRx;

            this.tcpClient.traceRx = false;
            this.rxQueue.onDequeued = OnQueueMessage;
        }
        
        public int Port
        {
            get { return portNumber; }
        }

        public bool isConnected
        {
            get { return online; }
        }

        public List<QolsysPartition> Partitions
        {
            // Returns a sorted snapshot, so callers can iterate it without holding the lock while
            // the dictionaries change.
            get { lock (partitionDict) { return partitionDict.Values.OrderBy(p => p.PartitionId).ToList(); } }
        }

        public List<QolsysZone> Zones
        {
            // Takes the partitionDict lock because that lock also guards zoneDict.
            get { lock (partitionDict) { return zoneDict.Values.OrderBy(z => z.ZoneId).ToList(); } }
        }

        public override void Dispose()
        {
	        if (onConsole != null) onConsole("SOLNOTECQolsys.Dispose()");

            // Set first so that Link, TxQolsys, OnQueueMessage and OnAvailabilityTimeout, which
            // may already be running, bail out; the socket is torn down before the queue, so no
            // further lines are enqueued into a disposed queue.
            destroying = true;
            online = false;

            this.tcpClient.UnLink();
            this.tcpClient.Dispose();

            // Disposed under the lock so this cannot interleave with OnTcpConnected replacing the
            // timer.
            lock (partitionDict)
            {
                availabilityTimer?.Dispose();
                availabilityTimer = null;
            }

            this.rxQueue.Dispose();
            base.Dispose();
        }
        
        public void setTesting(bool testing)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.setTesting({0})", testing));
            lock (consoleGate)
            {
                // testing decides whether tcpClient receives the console trace; SyncConsoleGate
                // applies the new value.
                this.testing = testing;
                SyncConsoleGate();
            }
        }

        public void setConsole(Action<string> console)
        {
            if (console != null) console("SOLNOTECQolsys.setConsole(...)");
            lock (consoleGate)
            {
                // New partitions and zones copy onConsole when they are created, and the loops
                // below update the ones that already exist.
                this.onConsole = console;
                SyncConsoleGate();
            }
            foreach (QolsysPartition partition in Partitions)
                partition.onConsole = console;
            foreach (QolsysZone zone in Zones)
                zone.onConsole = console;
        }

        private void SyncConsoleGate()
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.SyncConsoleGate(testing:{0})", testing));
            // Re-entering consoleGate is allowed because Monitor locks are reentrant, so callers
            // that already hold it do not deadlock.
            lock (consoleGate)
                tcpClient.onConsole = testing ? onConsole : null;
        }
        
        public bool Link(string host, int port, string token, bool testing = false)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.Link(host:{0},port:{1})", host, port));
            // Returns false after Dispose, for an empty host (after raising onInvalidIP), or when
            // an exception is caught; otherwise it returns the result of the link attempt or the
            // current connection state.
            if (destroying) return false;

            lock (consoleGate)
            {
                this.testing = testing;
                SyncConsoleGate();
            }

            try
            {
                string h = (host ?? string.Empty).Trim();
                // For example, port 0 or 70000 becomes 12345, while 443 is kept.
                int p = port <= 0 || port > 65535 ? defaultPort : port;
                string t = (token ?? string.Empty).Trim();

                if (h.Length == 0)
                {
                    if (onInvalidIP != null) onInvalidIP();
                    return false;
                }

                // When the settings are unchanged and the link is already active, nothing is
                // relinked, so repeated calls do not drop a working connection; the result is the
                // live connection state.
                if (h == this.host && p == this.portNumber && t == this.token && tcpClient.isLinked)
                    return tcpClient.isConnected;

                this.host = h;
                this.portNumber = p;
                this.token = t;
                // New settings get a fresh chance to raise onInvalidToken.
                this.invalidTokenFired = false;
                this.Address = h;
                // Unlinking first, then resetting, marks every known partition and zone
                // unavailable before the new connection starts.
                this.tcpClient.UnLink();
                ResetLinkState();
                // Set before Link so the TLS handshake uses the same trimmed host that is being
                // connected to.
                this.tcpClient.tlsHost = h;
                bool linked = this.tcpClient.Link(this.host, this.portNumber, true);
				if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.Link() => {0}", linked));
                return linked;
            }
            catch (Exception ex)
            {
                if (onException != null) onException("SOLNOTECQolsys.Link()", ex);
            }
            return false;
        }

        /// <summary>
        /// Single-shot handshake probe: TLS-connect, send <c>summary</c> and wait briefly.
        /// Returns true once the controller answers with the summary (token accepted); null when the
        /// host is unreachable or stays silent; false when it sends data but no summary in time.
        /// </summary>
        public bool? checkLogin(string host, int port, string token)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.checkLogin(host:{0},port:{1})", host, port));

            string h = (host ?? string.Empty).Trim();
            if (h.Length == 0) return null;
            int p = port <= 0 || port > 65535 ? defaultPort : port;

            // The probe state is local to this call and is shared with the local functions below
            // through closure capture.
            StringBuilder probeBuffer = new StringBuilder();
            // The probe reads its own stream, so it decodes with a decoder of its own; the link's
            // decoder may hold part of a character of the link's stream.
            Decoder utf8 = Encoding.UTF8.GetDecoder();
            bool responded = false;
            ManualResetEvent done = new ManualResetEvent(false);

            // Appends each decoded chunk, then rescans the whole buffer from the start for
            // complete lines; an unfinished last line is picked up again after the next chunk
            // arrives.
            void DecodeChunk(byte[] data)
            {
                try
                {
                    if (data == null || data.Length == 0) return;
                    // Any non-empty data sets this flag, and the flag is what separates a false
                    // result from a null one.
                    responded = true;
                    lock (probeBuffer)
                    {
                        char[] chars = new char[utf8.GetCharCount(data, 0, data.Length)];
                        utf8.GetChars(data, 0, data.Length, chars, 0);
                        probeBuffer.Append(chars);
                    }

                    // Only the token-accepted reply (summary) counts as "login OK"; any
                    // other data just means the socket is talking to a controller.
                    string all = probeBuffer.ToString();
                    int start = 0;
                    int newline;
                    // Stops scanning once done is set, so lines after the summary are not parsed.
                    while (!done.WaitOne(0) && (newline = all.IndexOf('\n', start)) >= 0)
                    {
                        string candidate = all.Substring(start, newline - start).Trim();
                        start = newline + 1;
                        if (candidate.Length == 0) continue;
                        try
                        {
                            JToken root = JToken.Parse(candidate);
                            string replyType = QolsysMessage.text(root as JObject, "type");
                            if (replyType == "summary")
                            {
                                done.Set();
                            }
                        }
                        catch (JsonReaderException) { }
                    }
                }
                // A chunk read after checkLogin has returned finds done disposed and is dropped.
                catch (ObjectDisposedException) { }
                catch (Exception ex) { if (onException != null) onException("SOLNOTECQolsys.checkLogin()", ex); }
            }

            void OnProbeException(string identifier, Exception ex)
            {
                if (onException != null) onException(identifier, ex);
            }

            // A separate client with no automatic reconnect, so the probe never disturbs the main
            // link and stops after one attempt.
            SOLNOTECTcp probe = new SOLNOTECTcp
            {
                autoReconnect = false,
                useTls = true,
                tlsHost = h,
                connectTimeout = 3,
                traceRx = false
            };

            try
            {
                probe.onException = OnProbeException;
                probe.onRx = DecodeChunk;

                // A failed connect gives null, meaning unreachable.
                if (!probe.Link(h, p, true)) return null;

                probe.TxSend(QolsysMessage.summary(token) + "\n");

                // Blocks the caller for up to offlineProbeTimeoutSeconds * 1000 milliseconds,
                // which is 10 seconds.
                bool finished = done.WaitOne(offlineProbeTimeoutSeconds * 1000);
                if (onConsole != null)
                    onConsole(string.Format("SOLNOTECQolsys.checkLogin() finished: {0}  responded: {1}", finished, responded));

                if (finished) return true;
                // Summary seen gives true; bytes received but no summary gives false; silence
                // gives null.
                return responded ? false : null;
            }
            catch (Exception ex)
            {
                if (onException != null) onException("SOLNOTECQolsys.checkLogin()", ex);
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early null return, so the probe socket and
                // the wait handle are always released.
                probe.UnLink();
                probe.Dispose();
                done.Dispose();
            }
        }

        private void OnTcpConnected()
        {
            if (onConsole != null) onConsole("SOLNOTECQolsys.OnTcpConnected()");
            // Drops any partial line and decoder state from the previous connection so they do not
            // merge with the new stream.
            lock (rxBuffer)
            {
                rxBuffer.Clear();
                utf8.Reset();
            }
            rxQueue.Clear();

            online = true;
            lock (partitionDict)
            {
                // bootComplete stays false until a summary arrives. For example, a connect at
                // generation 3 arms a timer that captures 3; a reconnect raises the generation to
                // 4, so the older timer's callback returns without doing anything.
                bootComplete = false;
                availabilityTimer?.Dispose();
                availabilityGeneration = availabilityGeneration + 1;
                int generation = availabilityGeneration;
                availabilityTimer = new SOLNOTECTimer(() => OnAvailabilityTimeout(generation), offlineProbeTimeoutSeconds * 1000, false, true);
            }
            // online is already true here, so refresh actually sends the summary request.
            refresh();
        }

        public void refresh()
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.refresh() online: {0}", online));
            // Does nothing while offline; the reply is handled by OnQolsysReportSummary.
            if (online) TxQolsys(QolsysMessage.summary(token));
        }

        private void OnAvailabilityTimeout(int generation)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.OnAvailabilityTimeout({0}) bootComplete: {1}  invalidTokenFired: {2}", generation, bootComplete, invalidTokenFired));

            lock (partitionDict)
            {
                // Ignores timers left over from an earlier connection.
                if (generation != availabilityGeneration) return;
                availabilityTimer?.Dispose();
                availabilityTimer = null;

                // Reports the token only when connected, not disposing, still without a summary,
                // and not already reported.
                if (bootComplete || !online || destroying || invalidTokenFired) return;
                invalidTokenFired = true;
            }
            // Raised outside the lock so host code never runs while the dictionaries are locked.
            if (onInvalidToken != null) onInvalidToken();
        }

        private void ResetLinkState()
        {
            if (onConsole != null) onConsole("SOLNOTECQolsys.ResetLinkState()");

            online = false;
            this.isOnline = false;
            foreach (QolsysPartition partition in Partitions)
            {
                // An update is reported only where setAvailable returns true.
                if (partition.setAvailable(false) && onUpdate != null) onUpdate(partition);
            }
            foreach (QolsysZone zone in Zones)
            {
                if (zone.setAvailable(false) && onUpdate != null) onUpdate(zone);
            }
        }

        private bool TxQolsys(string json)
        {
            // The token is masked in the log; the length check is needed because String.Replace
            // throws for an empty search string.
            if (onConsole != null) onConsole("SOLNOTECQolsys.TxQolsys() => " + (token.Length > 0 ? json.Replace(token, "****") : json));
            try
            {
                // Returns false while offline or disposing, or when the send throws; otherwise it
                // returns TxSend's result. The appended newline is the line delimiter used in both
                // directions.
                if (!online || destroying) return false;
                return tcpClient.TxSend(json + "\n");
            }
            catch (Exception ex)
            {
                if (onException != null) onException("SOLNOTECQolsys.TxQolsys()", ex);
            }
            return false;
        }

        internal void sendSecurityPayload(QolsysPartition partition, string arming, string code, int? delay = null, bool forceBypass = false)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.TxQolsys(partitionId:{0},arming:{1},delay:{2},bypass:{3})", partition.PartitionId, arming, delay, forceBypass));
            // Called by partitions; the send result is not passed back to the caller.
            TxQolsys(QolsysMessage.arming(token, partition.PartitionId, arming, code, delay, forceBypass));
        }

        internal void sendTrigger(QolsysPartition partition, string type)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.TxQolsys(partitionId:{0},type:{1})", partition.PartitionId, type));
            TxQolsys(QolsysMessage.alarm(token, partition.PartitionId, type));
        }

        /// <summary>
        /// For example, chunks "a\nb" then "c\n" enqueue "a" first, keep "b", and then enqueue
        /// "bc".
        /// </summary>
        private void OnTcpRx(byte[] data)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.OnTcpRx(bytes:{0})", data == null ? (int?)null : data.Length));
            if (data == null || data.Length == 0) return;
            lock (rxBuffer)
            {
                char[] chars = new char[utf8.GetCharCount(data, 0, data.Length)];
                utf8.GetChars(data, 0, data.Length, chars, 0);
                rxBuffer.Append(chars);
	            // For example, at 1,048,600 characters the oldest 24 are removed, leaving exactly
	            // 1,048,576.
	            if (rxBuffer.Length > maxReadBufferSize)
                    rxBuffer.Remove(0, rxBuffer.Length - maxReadBufferSize);

                while (true) 
                {
                    string s = rxBuffer.ToString();
                    int n = s.IndexOf('\n');    // scan from start
                    if (n < 0) return;
                    string candidate = s.Substring(0, n).Trim();
                    // The consumed line and its newline are removed before anything else, so a
                    // skipped or refused line is never seen again.
                    rxBuffer.Remove(0, n + 1);

                    // skip empty lines and placeholder lines
                    if (candidate.Length == 0) continue;
                    if (candidate == "****") continue;

                    // When the queue refuses a line, that line is dropped and only logged.
                    if (!rxQueue.TryEnqueue(candidate))
                        if (onConsole != null) onConsole("SOLNOTECQolsys TX queue is full (max 1001), ignoring incoming message => " + candidate);
                }
            }
        }
        
        private void OnQueueMessage(string queueMessage)
        {
            if (onConsole != null) onConsole("SOLNOTECQolsys.OnQueueMessage() => " + queueMessage);
            try
            {
                if (destroying) return;
                // Lines that do not start with a brace are discarded without parsing.
                if (!queueMessage.StartsWith("{")) return;     // scan for begin of json message
                JObject root = JObject.Parse(queueMessage);
                switch (QolsysMessage.text(root, "event"))
                {
                    case "presentToken":
                        switch (QolsysMessage.text(root, "type"))
                        {
                            case "summary":
                                OnQolsysReportSummary(root);
                                break;
                            case "partitionAlarm":
                                QolsysPartition partition = FindPartition(root);
                                // The partition receives the status flag, which is false when the
                                // value is missing or not the text "true".
                                if (partition != null) partition.onSimplTrigger(QolsysMessage.flag(root, "status"));
                                break;
                        }
                        break;
                    case "PartitionUpdate":
                        // UpdateDevice raises onUpdate only when the partition reports that
                        // something changed.
                        UpdateDevice(FindPartition(root), partition => partition.processStatus(QolsysMessage.text(root, "status"), QolsysMessage.number(root, "delay")));
                        break;
                    case "alarm":
                        UpdateDevice(FindPartition(root), partition => partition.processTrigger(QolsysMessage.text(root, "type")));
                        break;
                    case "Error":
                        QolsysPartition errPartition = FindPartition(root);
                        string message = QolsysMessage.text(root, "message");
                        string description = QolsysMessage.text(root, "description");
                        // The message field is preferred over the description; when the partition
                        // cannot be found, a fixed panel label is used instead.
                        if (onError != null) onError((errPartition?.Name ?? "Qolsys panel") + " Error => " + (message.Length > 0 ? message : description));
                        break;
                    case "InfoEvent":
                        OnQolsysReportInfo(root);
                        break;
                }
            }
            catch (JsonReaderException ex)
            {
                // Malformed JSON is only logged; other exceptions go to onException.
                if (onConsole != null) onConsole("SOLNOTECQolsys => " + ex.Message);
            }
            catch (ThreadAbortException) { } // destroying.. ignore exception and stop immediately
            catch (Exception ex)
            {
                if (onException != null) onException("SOLNOTECQolsys :: OnQueueMessage()", ex);
            }
        }

        private void OnQolsysReportSummary(JObject s)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.OnQolsysReportSummary() online:{0}", online));
            // Ignores a summary that arrives after a disconnect.
            if (!online) return;

            lock (partitionDict)
            {
                // Marking boot complete and stopping the timer here keeps OnAvailabilityTimeout
                // from reporting a valid token as invalid.
                bootComplete = true;
                availabilityTimer?.Dispose();
                availabilityTimer = null;
            }
            this.isOnline = true;
            JArray partitions = s["partitionList"] as JArray;
            // Without partitionList the host is still marked online, but no begin or end callbacks
            // are raised.
            if (partitions == null) return;
            if (onBegin != null) onBegin();
            foreach (JObject p in partitions.OfType<JObject>())
            {
                // A missing or non-numeric partitionId maps to 0, so such entries share one
                // partition.
                int partitionId = QolsysMessage.number(p, "partitionId") ?? 0;
                QolsysPartition partition;
                bool isNewPartition;
                lock (partitionDict)
                {
                    isNewPartition = !partitionDict.TryGetValue(partitionId, out partition);
                    if (isNewPartition)
                    {
                        partition = new QolsysPartition(this, partitionId, QolsysMessage.text(p, "name"));
                        partition.onConsole = onConsole;
                        partition.onException = onException;
                        partitionDict[partitionId] = partition;
                    }
                }
                // Dictionary access is locked, while the partition's own methods run outside the
                // lock.
                partition.processDetail(p);
                partition.setAvailable(true);
                if (isNewPartition)
                {
                    if (onAdd != null) onAdd(partition);
                }
                else
                {
                    if (onUpdate != null) onUpdate(partition);
                }
                // Zones come from each partition's sensorList, and those created here get this
                // partition's id.
                if (p["sensorList"] is JArray sensors)
                    foreach (JObject z in sensors.OfType<JObject>())
                        OnPartitionAddUpdateSensor(z, partition);  // build zones from partition report
                partition.processZones(GetZonesForPartition(partition.PartitionId));
                // A second update follows the zone pass so the host sees partition status
                // recomputed from its zones; a partition is therefore reported twice in each
                // summary.
                if (onUpdate != null) onUpdate(partition);
            }
            if (onEnd != null) onEnd();
        }

        private void OnPartitionAddUpdateSensor(JObject z, QolsysPartition partition)
        {
            int? zoneId = QolsysMessage.number(z, "zoneId");
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.OnPartitionAddUpdateSensor(zoneId:{0})", zoneId));
            // Sensors without a numeric zoneId are ignored.
            if (!zoneId.HasValue) return;

            QolsysZone zone;
            bool isNewZone = false;
            lock (partitionDict)
            {
                if (!zoneDict.TryGetValue(zoneId.Value, out zone))
                {
                    QolsysZoneKind zoneKind = QolsysZoneKind.of(QolsysMessage.number(z, "zoneType"), QolsysMessage.text(z, "zoneDevicetype"));
                    if (zoneKind == null)
                    {
                        if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.OnPartitionAddUpdateSensor(Zone:{0} - {1}) unknown zoneType:{2}", zoneId, QolsysMessage.text(z, "name"), QolsysMessage.text(z, "zoneDevicetype")));
                        // An unknown kind is not stored, so the same zone is tried again on the
                        // next report; a zone that already exists never has its kind re-evaluated.
                        return;  // unknown zone type, cannot align to components
                    }
                    zone = new QolsysZone(this, zoneId.Value, zoneKind);
                    zone.onConsole = onConsole;
                    zone.onException = onException;
                    zoneDict[zoneId.Value] = zone;
                    isNewZone = true;
                }
            }
            // partition may be null, and then a null partition id is passed.
            zone.processDetail(z, partition?.PartitionId);
            // Availability follows the link state rather than being forced true, because info
            // events also reach this method.
            zone.setAvailable(online);
            if (isNewZone)
            {
                if (onAdd != null) onAdd(zone);
            }
            else
            {
                if (onUpdate != null) onUpdate(zone);
            }
        }

        private void OnQolsysReportInfo(JObject jObject)
        {
            JObject i = jObject["info"] as JObject;
            string infoEvent = QolsysMessage.text(jObject, "infoEvent").Trim();
            if (onConsole != null) onConsole("OnQolsysReportInfo() => " + infoEvent);
            if (i == null) return;
            // ZONE_EVENT only changes the status of a zone that is already known; unknown zone ids
            // are ignored.
            if (infoEvent == "ZONE_EVENT")
            {
                int? zoneId = QolsysMessage.number(i, "zoneId");
                QolsysZone zone;
                lock (partitionDict)
                {
                    if (!zoneId.HasValue || !zoneDict.TryGetValue(zoneId.Value, out zone)) return;
                }
                if (zone.processStatus(QolsysMessage.text(i, "status")))
                {
                    if (onUpdate != null) onUpdate(zone);
                }
                // Runs even when the status is unchanged; PublishZone itself decides whether the
                // partition update is reported.
                PublishZone(zone);
                return;
            }
            // Any other info event is treated as a sensor add or update, with a missing
            // partitionId mapped to 0.
            int partitionId = QolsysMessage.number(i, "partitionId") ?? 0;
            QolsysPartition partition;
            lock (partitionDict)
            {
                partitionDict.TryGetValue(partitionId, out partition);
            }
            OnPartitionAddUpdateSensor(i, partition);
            // The zone is still created when its partition is unknown, but no partition status is
            // published.
            if (partition == null) return;
            partition.processZones(GetZonesForPartition(partitionId));
            if (onUpdate != null) onUpdate(partition);
        }

        private void PublishZone(QolsysZone zone)
        {
            if (onConsole != null) onConsole(string.Format("SOLNOTECQolsys.PublishZone() => {0}", zone.ZoneId));
            QolsysPartition partition;
            lock (partitionDict)
            {
                // Zones with no partition id, or whose partition is not known, are skipped.
                if (!zone.PartitionId.HasValue || !partitionDict.TryGetValue(zone.PartitionId.Value, out partition)) return;
            }
            // onUpdate is raised only when processZone returns true.
            if (partition.processZone(zone) && onUpdate != null) onUpdate(partition);
        }

        private List<QolsysZone> GetZonesForPartition(int partitionId)
        {
            lock (partitionDict)
            {
                // Zones whose PartitionId is null never match, because a lifted comparison with
                // null is false.
                return zoneDict.Values.Where(z => z.PartitionId == partitionId).OrderBy(z => z.ZoneId).ToList();
            }
        }

        private QolsysPartition FindPartition(JObject o)
        {
            // A message without a partitionId resolves to partition 0 when one exists.
            int partitionId = QolsysMessage.number(o, "partitionId") ?? 0;

            lock (partitionDict)
            {
                return partitionDict.TryGetValue(partitionId, out QolsysPartition p) ? p : null;
            }
        }

        private void UpdateDevice(QolsysPartition p, Func<QolsysPartition, bool> apply)
        {
            // A null partition, which comes from an unknown id, is ignored.
            if (p != null && apply(p) && onUpdate != null) onUpdate(p);
        }
        
        // base stuff
        private void FireException(string identifier, Exception ex)
        {
            if (onException != null) onException(identifier, ex);
        }

        /// <summary>
        /// Connect failure (host unreachable/unresolvable): log and tell the driver/UI.
        /// </summary>
        private void OnTcpFailure(Exception ex)
        {
            if (onConsole != null) onConsole("SOLNOTECQolsys.OnTcpFailure() => " + ex.Message);
            if (onInvalidIP != null) onInvalidIP();
        }

        /// <summary>
        /// TLS handshake/certificate failure: only log; do not surface as an invalid address to the UI.
        /// </summary>
        private void OnTcpTlsFailure(Exception ex)
        {
            if (onConsole != null) onConsole("SOLNOTECQolsys.OnTcpTlsFailure() => " + ex.Message);
        }

        private void OnTcpDisconnected()
        {
            if (onConsole != null) onConsole("SOLNOTECQolsys.OnTcpDisconnected()");
            // Partitions and zones stay in the dictionaries, so after tcpClient reconnects, the
            // next summary reports them as updates rather than additions.
            ResetLinkState();
        }
        
        /// <summary>
        /// Heartbeat watchdog tick: send a bare line terminator to the controller.
        /// </summary>
        private void OnTcpHeartbeat()
        {
            // Sent directly rather than through TxQolsys, so it is not logged and does not check
            // the online flag.
            tcpClient.TxSend("\n");
        }
    }
}
