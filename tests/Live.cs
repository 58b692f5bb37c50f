/*
 * Test helper: the panel stand-in on a free loopback port and the driver linked to it as a host
 * links it, with what the driver reports and the requests the panel receives collected to wait on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using QolsysPanel;
using SOLNOTEC.Device.Qolsys;
using Xunit;

namespace SOLNOTEC.Tests;

sealed class Live : IDisposable {

    public const string Token = "site-token";

    public readonly Panel Panel = new(Path.Combine(AppContext.BaseDirectory, "panel.json"), 0);
    public readonly SOLNOTECQolsys Qolsys = new();
    public readonly ConcurrentQueue<string> Events = new();
    public readonly ConcurrentQueue<string> Requests = new();
    public readonly int Port;

    /// <summary>
    /// Links with token, and for the site's token waits for the first summary to end.
    /// </summary>
    public Live(string token = Token) {

        this.Panel.log = line => { if (line.StartsWith("request")) this.Requests.Enqueue(line); };
        this.Port = this.Panel.Start();
        this.Qolsys.onBegin = () => this.Events.Enqueue("begin");
        this.Qolsys.onEnd = () => this.Events.Enqueue("end");
        this.Qolsys.onAdd = device => this.Events.Enqueue("add " + device.ID);
        this.Qolsys.onUpdate = device => this.Events.Enqueue("update " + device.ID);
        this.Qolsys.onError = text => this.Events.Enqueue("error " + text);
        this.Qolsys.onInvalidIP = () => this.Events.Enqueue("invalidIP");
        this.Qolsys.onInvalidToken = () => this.Events.Enqueue("invalidToken");
        this.Qolsys.onException = (where, ex) => this.Events.Enqueue($"exception {where} {ex}");
        Assert.True(this.Qolsys.Link("127.0.0.1", this.Port, token));
        if (token == Token) Eventually(() => this.Count("end") == 1);

    }

    public QolsysPartition Partition(int id) => this.Qolsys.Partitions.Single(p => p.PartitionId == id);

    public QolsysZone Zone(int id) => this.Qolsys.Zones.Single(z => z.ZoneId == id);

    public int Count(string e) => this.Events.Count(x => x == e);

    public static void Eventually(Func<bool> condition, int seconds = 5) {

        var watch = Stopwatch.StartNew();
        while (!condition()) {
            if (watch.Elapsed.TotalSeconds > seconds) Assert.Fail("the condition did not come true in time");
            Thread.Sleep(20);
        }

    }

    public void Dispose() {

        this.Qolsys.Dispose();
        this.Panel.Dispose();

    }

}
