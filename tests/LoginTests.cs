/*
 * The driver's login jobs against the panel stand-in: checkLogin's three answers, a wrong token on
 * Link and an empty host.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using SOLNOTEC.Device.Qolsys;
using Xunit;

namespace SOLNOTEC.Tests;

public class LoginTests {

    [Fact]
    public void CheckLoginAnswersTrueFalseOrNull() {

        using var live = new Live();
        // Binding to port 0 and stopping the listener straight away yields a loopback port with
        // nothing listening on it. That port drives the null answer below.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // checkLogin answers true for the right token, null when no panel answers, and false when
        // the panel answers but rejects the token.
        Assert.True(live.Qolsys.checkLogin("127.0.0.1", live.Port, Live.Token));
        Assert.Null(live.Qolsys.checkLogin("127.0.0.1", closedPort, Live.Token));
        Assert.False(live.Qolsys.checkLogin("127.0.0.1", live.Port, "wrong-token"));

    }

    [Fact]
    public void WrongTokenOnLinkGivesOnInvalidTokenOnce() {

        // With a token other than Live.Token, the constructor does not wait for a summary to end.
        using var live = new Live("wrong-token");

        Live.Eventually(() => live.Count("invalidToken") == 1, 15);
        Assert.Contains("error Qolsys panel Error => Invalid token", live.Events);
        // A reconnect arms the summary deadline again; it passes without a second report.
        var console = new ConcurrentQueue<string>();
        live.Qolsys.setConsole(console.Enqueue);
        live.Panel.Command("drop");
        // Reconnecting after drop arms the summary deadline again. The test waits up to 15 seconds
        // for that deadline's console line, then allows 200 ms more, and expects still a single
        // invalidToken report and no partitions.
        Live.Eventually(() => console.Any(line => line.StartsWith("SOLNOTECQolsys.OnAvailabilityTimeout(2)")), 15);
        Thread.Sleep(200);
        Assert.Equal(1, live.Count("invalidToken"));
        Assert.Empty(live.Qolsys.Partitions);

    }

    [Fact]
    public void EmptyHostGivesOnInvalidIP() {

        using var qolsys = new SOLNOTECQolsys();
        var invalid = 0;
        qolsys.onInvalidIP = () => invalid++;

        // A whitespace-only host makes Link return false and raise onInvalidIP once. The port is
        // never used, because no panel is started.
        Assert.False(qolsys.Link(" ", 12345, Live.Token));
        Assert.Equal(1, invalid);

    }

}
