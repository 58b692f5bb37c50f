/*
 * A TCP client, optionally over TLS, that stays linked to one host and port: it connects with a
 * timeout, reads on a background thread and hands each chunk to onRx, sends text under a timeout,
 * raises onHeartbeat while connected, and after a lost link connects again after a short delay
 * until UnLink. The TLS client accepts the peer's certificate as it is, since the panels it talks
 * to present self-signed ones.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTcp : IDisposable
    {
        private const int reconnectDelayMilliseconds = 2000;

        /// <summary>
        /// Guards the connection fields, isLinked and generation.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Keeps whole sends apart; a TLS stream takes one write at a time.
        /// </summary>
        private readonly object txGate = new object();
        private TcpClient client;
        private Stream stream;
        private Timer heartbeat;
        private string host = string.Empty;
        private int port;
        /// <summary>
        /// Raised by every Link and UnLink, so connects and reconnects begun for older settings
        /// give up.
        /// </summary>
        private int generation = 0;
        private bool linked = false;

        public bool autoReconnect { get; set; }
        public bool useTls { get; set; }
        /// <summary>
        /// The name the TLS handshake asks for; the host is used when it is empty.
        /// </summary>
        public string tlsHost { get; set; } = string.Empty;
        /// <summary>
        /// Seconds between onHeartbeat calls while connected; 0 turns them off.
        /// </summary>
        public int heartbeatInterval { get; set; }
        /// <summary>
        /// Seconds a send may take before the connection is dropped; 0 waits without limit.
        /// </summary>
        public int heartbeatTimeout { get; set; }
        /// <summary>
        /// Seconds a connect and its TLS handshake may take each.
        /// </summary>
        public int connectTimeout { get; set; } = 10;
        /// <summary>
        /// Writes each received chunk to onConsole.
        /// </summary>
        public bool traceRx { get; set; }

        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }
        /// <summary>
        /// The host cannot be resolved or reached, or refused the connection.
        /// </summary>
        public Action<Exception> onInvalidAddress { get; set; }
        public Action<Exception> onTlsFailed { get; set; }
        public Action onConnected { get; set; }
        public Action onDisconnected { get; set; }
        public Action onHeartbeat { get; set; }
        public Action<byte[]> onRx { get; set; }

        /// <summary>
        /// True from Link until UnLink, whether or not a connection is up.
        /// </summary>
        public bool isLinked
        {
            get { lock (gate) { return linked; } }
        }

        public bool isConnected
        {
            get { lock (gate) { return stream != null; } }
        }

        /// <summary>
        /// Links to host and port, and with connectNow connects before it returns. Returns whether
        /// a connection is up; when it is not and autoReconnect is set, it is tried again later.
        /// </summary>
        public bool Link(string host, int port, bool connectNow)
        {
            Log(string.Format("SOLNOTECTcp.Link(host:{0},port:{1})", host, port));
            int linkGeneration;
            Stream old;
            lock (gate)
            {
                old = Release();
                this.host = host;
                this.port = port;
                linked = true;
                linkGeneration = ++generation;
            }
            old?.Dispose();
            bool connected = connectNow && Connect(linkGeneration, true);
            if (!connected && autoReconnect) Reconnect(linkGeneration);
            return connected;
        }

        public void UnLink()
        {
            Log("SOLNOTECTcp.UnLink()");
            Stream old;
            lock (gate)
            {
                old = Release();
                linked = false;
                generation++;
            }
            old?.Dispose();
        }

        public void Dispose()
        {
            UnLink();
        }

        /// <summary>
        /// Sends text as UTF-8. A send that fails or takes longer than heartbeatTimeout drops the
        /// connection and returns false.
        /// </summary>
        public bool TxSend(string text)
        {
            Stream current;
            lock (gate) current = stream;
            if (current == null) return false;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            try
            {
                lock (txGate)
                {
                    Task write = current.WriteAsync(bytes, 0, bytes.Length);
                    if (!write.Wait(heartbeatTimeout > 0 ? heartbeatTimeout * 1000 : Timeout.Infinite))
                        throw new TimeoutException("the send took longer than " + heartbeatTimeout + " seconds");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("SOLNOTECTcp.TxSend() => " + ex.GetBaseException().Message);
                Drop(current);
                return false;
            }
        }

        /// <summary>
        /// One connect attempt for the given generation. Only the attempt that Link makes reports
        /// an unreachable host; later attempts only log it.
        /// </summary>
        private bool Connect(int linkGeneration, bool report)
        {
            TcpClient c = new TcpClient();
            Stream s;
            try
            {
                if (!c.ConnectAsync(host, port).Wait(connectTimeout * 1000))
                    throw new TimeoutException(string.Format("no connection to {0}:{1} within {2} seconds", host, port, connectTimeout));
                s = c.GetStream();
            }
            catch (Exception ex)
            {
                c.Dispose();
                Log("SOLNOTECTcp.Connect() => " + ex.GetBaseException().Message);
                if (report && onInvalidAddress != null) onInvalidAddress(ex.GetBaseException());
                return false;
            }
            if (useTls)
            {
                SslStream tls = new SslStream(s, false, (sender, certificate, chain, errors) => true);
                try
                {
                    string target = string.IsNullOrEmpty(tlsHost) ? host : tlsHost;
                    if (!tls.AuthenticateAsClientAsync(target).Wait(connectTimeout * 1000))
                        throw new TimeoutException(string.Format("no TLS handshake within {0} seconds", connectTimeout));
                }
                catch (Exception ex)
                {
                    c.Dispose();
                    Log("SOLNOTECTcp.Connect() TLS => " + ex.GetBaseException().Message);
                    if (onTlsFailed != null) onTlsFailed(ex.GetBaseException());
                    return false;
                }
                s = tls;
            }
            lock (gate)
            {
                if (linkGeneration != generation)
                {
                    c.Dispose();
                    return false;
                }
                client = c;
                stream = s;
                if (heartbeatInterval > 0)
                    heartbeat = new Timer(state => Raise("onHeartbeat", onHeartbeat), null, heartbeatInterval * 1000, heartbeatInterval * 1000);
            }
            Log("SOLNOTECTcp connected");
            Raise("onConnected", onConnected);
            new Thread(() => Read(s)) { Name = "SOLNOTECTcp.Read", IsBackground = true }.Start();
            return true;
        }

        private void Reconnect(int linkGeneration)
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(reconnectDelayMilliseconds);
                    lock (gate)
                        if (linkGeneration != generation) return;
                    if (Connect(linkGeneration, false)) return;
                }
            }) { Name = "SOLNOTECTcp.Reconnect", IsBackground = true }.Start();
        }

        private void Read(Stream s)
        {
            byte[] buffer = new byte[8192];
            try
            {
                int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    if (traceRx) Log("SOLNOTECTcp rx <= " + Encoding.UTF8.GetString(data));
                    try
                    {
                        if (onRx != null) onRx(data);
                    }
                    catch (Exception ex)
                    {
                        if (onException != null) onException("SOLNOTECTcp.onRx()", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("SOLNOTECTcp.Read() => " + ex.GetBaseException().Message);
            }
            Drop(s);
        }

        /// <summary>
        /// Closes a connection that was lost. Only the first caller for the current connection
        /// raises onDisconnected and starts reconnecting; a connection already replaced or
        /// unlinked is just closed.
        /// </summary>
        private void Drop(Stream s)
        {
            bool lost;
            int linkGeneration;
            lock (gate)
            {
                lost = s == stream;
                if (lost) Release();
                linkGeneration = generation;
            }
            s.Dispose();
            if (!lost) return;
            Log("SOLNOTECTcp disconnected");
            Raise("onDisconnected", onDisconnected);
            if (autoReconnect) Reconnect(linkGeneration);
        }

        /// <summary>
        /// Called under gate: forgets the connection and stops the heartbeat; returns the stream
        /// for the caller to close outside the lock.
        /// </summary>
        private Stream Release()
        {
            Stream old = stream;
            heartbeat?.Dispose();
            heartbeat = null;
            client?.Dispose();
            client = null;
            stream = null;
            return old;
        }

        private void Raise(string name, Action callback)
        {
            try
            {
                if (callback != null) callback();
            }
            catch (Exception ex)
            {
                if (onException != null) onException("SOLNOTECTcp." + name + "()", ex);
            }
        }

        private void Log(string text)
        {
            Action<string> console = onConsole;
            if (console != null) console(text);
        }
    }
}
