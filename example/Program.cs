/*
 * The host's part, and the start: creates the panel driver, prints what it reports, links it to
 * <host> <port> <token>, then runs the commands typed on standard input.
 */
using System;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Device.Qolsys;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

// Without host, port and token the program prints its usage and exits with code 1, before any
// driver is created.
if (args.Length < 3) {
    Console.Error.WriteLine("usage: dotnet run --project example -- <host> <port> <token>");
    return 1;
}

// All callbacks are set in the initializer, so they are in place before Link is called below.
var qolsys = new SOLNOTECQolsys {
    onBegin = () => Console.WriteLine("onBegin"),
    onEnd = () => Console.WriteLine("onEnd"),
    onAdd = device => Console.WriteLine("onAdd    " + device),
    onUpdate = device => Console.WriteLine("onUpdate " + device),
    onError = text => Console.WriteLine("onError " + text),
    onInvalidIP = () => Console.WriteLine("onInvalidIP"),
    onInvalidToken = () => Console.WriteLine("onInvalidToken"),
    onException = (where, ex) => Console.WriteLine($"onException {where}: {ex.Message}")
};
var modes = new CPLLCSDKDeviceListInterlock(new Host(), new SOLNOTECListButtonsDevice { Name = "Modes", onConsole = Console.WriteLine }, "mode");

// A port that does not parse as an integer is passed to Link as 0.
Console.WriteLine("Link => " + qolsys.Link(args[0], int.TryParse(args[1], out var port) ? port : 0, args[2]));
Console.WriteLine("commands: list | arm <partition> <operation> [code] | button <partition> <POLICE|FIRE|AUXILIARY> | refresh | check <host> <port> <token> | trace on|off | testing on|off | mode <text> | quit");

string line;
while ((line = Console.ReadLine()) != null) {
    // RemoveEmptyEntries drops the empty words that repeated spaces would make, so a blank line
    // gives no words and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Matches the second word against the text of each PartitionId, so "arm 1 away" finds the
    // partition whose id prints as "1". When nothing matches, partition is null, the arm and
    // button guards fail, and the line falls to default.
    var partition = words.Length > 1 ? qolsys.Partitions.FirstOrDefault(p => p.PartitionId.ToString() == words[1]) : null;
    switch (words[0]) {
        case "list":
            foreach (var p in qolsys.Partitions) Console.WriteLine(p);
            foreach (var z in qolsys.Zones) Console.WriteLine(z);
            break;
        // The parse ignores case, so "away" or "forcestay" match. A number also parses, so "arm 1
        // 3" asks for ForceAway.
        case "arm" when partition != null && words.Length > 2 && Enum.TryParse<SOLNOTECSecuritySystemArmingOperation>(words[2], true, out var operation):
            // The user code is optional; without a fourth word null is passed.
            partition.Capabilities.securitySystem.onSetArmingMode(operation, words.Length > 3 ? words[3] : null);
            break;
        case "button" when partition != null && words.Length > 2:
            partition.Capabilities.securitySystem.onTriggerFunctionButton(words[2].ToUpperInvariant());
            break;
        case "refresh":
            qolsys.refresh();
            break;
        case "check" when words.Length > 3:
            Console.WriteLine("checkLogin => " + (qolsys.checkLogin(words[1], int.TryParse(words[2], out var checkPort) ? checkPort : 0, words[3])?.ToString() ?? "null"));
            break;
        case "trace" when words.Length > 1:
            qolsys.setConsole(words[1] == "on" ? Console.WriteLine : null);
            break;
        case "testing" when words.Length > 1:
            qolsys.setTesting(words[1] == "on");
            break;
        case "mode" when words.Length > 1:
            // Rejoins the words after "mode" with single spaces, so "mode  Night   Home" sets
            // "Night Home".
            modes.setMode(string.Join(' ', words.Skip(1)));
            Console.WriteLine("Current => " + modes.Current);
            break;
        case "quit":
            qolsys.Dispose();
            return 0;
        default:
            // Also reached by a known command whose guard failed, such as "arm" with an unknown
            // partition or too few words.
            Console.WriteLine("unknown command or partition: " + line);
            break;
    }
}
// End of standard input ends the loop, and the driver is disposed here just as for "quit".
qolsys.Dispose();
return 0;

/// <summary>
/// The host program that owns the SDK's lists.
/// </summary>
class Host : ICPLLCOwner {
}
