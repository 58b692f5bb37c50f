/*
 * Stand-in for the alarm panel, a device that is not part of this project. It serves TLS on
 * 127.0.0.1 with a self-signed certificate made at start, keeps the site read from panel.json
 * (token, user code, exit delay, partitions and their sensors) and answers the driver's newline-
 * ended JSON requests from that state: summary, arming and alarm. Operator lines change a sensor,
 * send a raw line or drop the links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QolsysPanel;

public class Panel : IDisposable {

    private readonly JObject _site;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    /// <summary>
    /// The open links; also the lock for the list.
    /// </summary>
    private readonly List<SslStream> _links = new();
    /// <summary>
    /// Counts the arming requests of each partition, so an exit delay that a later request
    /// replaced does not complete.
    /// </summary>
    private readonly Dictionary<int, int> _armings = new();

    public Panel(string sitePath, int port) {

        this._site = JObject.Parse(File.ReadAllText(sitePath));
        // A sensor is reported with the partition it belongs to.
        foreach (var partition in this.partitions())
            foreach (var sensor in partition["sensorList"].OfType<JObject>())
                sensor["PartNo"] = partition["partitionId"];

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        this._certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);

        this._listener = new TcpListener(IPAddress.Loopback, port);

    }

    /// <summary>
    /// Where the panel prints what it receives and does.
    /// </summary>
    public Action<string> log { get; set; } = Console.WriteLine;

    /// <summary>
    /// Starts listening and accepting links; returns the port, which port 0 leaves to the system.
    /// </summary>
    public int Start() {

        this._listener.Start();
        new Thread(this.accept) { IsBackground = true, Name = "Panel.Accept" }.Start();
        return ((IPEndPoint)this._listener.LocalEndpoint).Port;

    }

    public void Dispose() {

        this._listener.Stop();
        this.drop();

    }

    /// <summary>
    /// One operator line: zone &lt;id&gt; &lt;status&gt;, send &lt;json&gt; or drop.
    /// </summary>
    public void Command(string line) {

        var words = (line ?? string.Empty).Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;

        switch (words[0]) {

            case "zone" when words.Length == 3 && int.TryParse(words[1], out var zoneId):
                JObject sensor;
                lock (this._site) {
                    sensor = this.partitions().SelectMany(p => p["sensorList"].OfType<JObject>()).FirstOrDefault(s => (int?)s["zoneId"] == zoneId);
                    if (sensor != null) sensor["Status"] = words[2];
                }
                if (sensor == null) { this.log($"no zone {zoneId}"); return; }
                this.Broadcast(new JObject { ["event"] = "InfoEvent", ["infoEvent"] = "ZONE_EVENT", ["info"] = new JObject { ["zoneId"] = zoneId, ["status"] = words[2] } });
                return;

            case "send" when words.Length > 1:
                this.Write(Encoding.UTF8.GetBytes(line.Trim().Substring(4).Trim() + "\n"));
                return;

            case "drop":
                this.drop();
                return;

            default:
                this.log("commands: zone <id> <status> | send <json> | drop");
                return;

        }

    }

    /// <summary>
    /// Writes bytes as they are to every open link.
    /// </summary>
    public void Write(byte[] data) {

        foreach (var link in this.links()) this.write(link, data);

    }

    private void Broadcast(JObject message) {

        this.log("send " + message.ToString(Formatting.None));
        this.Write(Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\n"));

    }

    private void Reply(SslStream link, JObject message) {

        this.log("reply " + message.ToString(Formatting.None));
        this.write(link, Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\n"));

    }

    private void write(SslStream link, byte[] data) {

        try {
            lock (link) link.Write(data);
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
            this.log("write failed: " + ex.Message);
        }

    }

    private List<SslStream> links() {

        lock (this._links) return this._links.ToList();

    }

    private void drop() {

        foreach (var link in this.links()) link.Dispose();

    }

    private IEnumerable<JObject> partitions() {

        return this._site["partitionList"].OfType<JObject>();

    }

    private void accept() {

        while (true) {
            TcpClient client;
            try {
                client = this._listener.AcceptTcpClient();
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) {
                return;
            }
            new Thread(() => this.serve(client)) { IsBackground = true, Name = "Panel.Link" }.Start();
        }

    }

    private void serve(TcpClient client) {

        var link = new SslStream(client.GetStream(), false);
        try {
            link.AuthenticateAsServer(this._certificate);
            lock (this._links) this._links.Add(link);
            this.log($"link from {client.Client.RemoteEndPoint}");
            var reader = new StreamReader(link, new UTF8Encoding(false));
            string line;
            while ((line = reader.ReadLine()) != null) this.handle(link, line);
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is System.Security.Authentication.AuthenticationException) {
            this.log("link ended: " + ex.Message);
        }
        finally {
            lock (this._links) this._links.Remove(link);
            link.Dispose();
            client.Dispose();
        }

    }

    private void handle(SslStream link, string line) {

        // A bare line terminator is the driver's heartbeat.
        if (line.Trim().Length == 0) return;

        JObject request;
        try {
            request = JObject.Parse(line);
        }
        catch (JsonReaderException) {
            this.log("not JSON: " + line);
            return;
        }

        var masked = (JObject)request.DeepClone();
        if (masked["token"] != null) masked["token"] = "****";
        if (masked["usercode"] != null) masked["usercode"] = "****";
        this.log("request " + masked.ToString(Formatting.None));

        var partitionId = (int?)request["partitionId"];
        if ((string)request["token"] != (string)this._site["token"]) {
            this.Reply(link, error(partitionId, "Invalid token", "The token does not match this panel."));
            return;
        }

        switch ((string)request["action"]) {

            case "presentToken" when (string)request["type"] == "summary":
                JObject summary;
                lock (this._site) summary = new JObject { ["event"] = "presentToken", ["type"] = "summary", ["partitionList"] = this._site["partitionList"].DeepClone() };
                this.Reply(link, summary);
                return;

            case "PartitionUpdate":
                this.arm(link, partitionId, (string)request["event"], (string)request["usercode"], (int?)request["delay"]);
                return;

            case "alarm" when this.partition(partitionId) != null:
                this.Broadcast(new JObject { ["event"] = "alarm", ["partitionId"] = partitionId, ["type"] = request["type"] });
                return;

            default:
                this.Reply(link, error(partitionId, "Invalid request", "The panel does not know this request or its partition."));
                return;

        }

    }

    private void arm(SslStream link, int? partitionId, string arming, string usercode, int? delay) {

        var partition = this.partition(partitionId);
        if (partition == null) {
            this.Reply(link, error(partitionId, "Invalid partition", "The panel has no such partition."));
            return;
        }

        int count;
        lock (this._armings) count = this._armings[partitionId.Value] = this._armings.GetValueOrDefault(partitionId.Value) + 1;

        switch (arming) {

            case "DISARM":
                if (usercode != (string)this._site["usercode"]) {
                    this.Reply(link, error(partitionId, "Invalid usercode", "Disarm needs the user code."));
                    return;
                }
                this.status(partition, "DISARM", null);
                return;

            case "ARM_AWAY":
            case "ARM_STAY":
                var seconds = delay ?? (int)this._site["exitDelay"];
                if (seconds <= 0) {
                    this.status(partition, arming, null);
                    return;
                }
                this.status(partition, arming.Replace("ARM_", "ARMING_"), seconds);
                Task.Delay(seconds * 1000).ContinueWith(t => {
                    lock (this._armings) if (this._armings[partitionId.Value] != count) return;
                    this.status(partition, arming, null);
                });
                return;

            default:
                this.Reply(link, error(partitionId, "Invalid arming", $"The panel cannot do {arming}."));
                return;

        }

    }

    private JObject partition(int? partitionId) {

        return this.partitions().FirstOrDefault(p => (int?)p["partitionId"] == partitionId);

    }

    private void status(JObject partition, string status, int? delay) {

        lock (this._site) partition["Status"] = status;
        var message = new JObject { ["event"] = "PartitionUpdate", ["partitionId"] = partition["partitionId"], ["status"] = status };
        if (delay.HasValue) message["delay"] = delay.Value;
        this.Broadcast(message);

    }

    private static JObject error(int? partitionId, string message, string description) {

        var error = new JObject { ["event"] = "Error" };
        if (partitionId.HasValue) error["partitionId"] = partitionId.Value;
        error["message"] = message;
        error["description"] = description;
        return error;

    }

}
