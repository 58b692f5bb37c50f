/*
 * Starts the alarm panel stand-in: serves on 127.0.0.1 at the port of the first argument, else
 * 12345, with the site in panel.json, and takes operator lines from standard input.
 */
using System;
using System.IO;
using System.Threading;

using QolsysPanel;

var panel = new Panel(Path.Combine(AppContext.BaseDirectory, "panel.json"), args.Length > 0 ? int.Parse(args[0]) : 12345);
var port = panel.Start();
Console.WriteLine($"panel stand-in on 127.0.0.1:{port}; commands: zone <id> <status> | send <json> | drop");

string line;
while ((line = Console.ReadLine()) != null) panel.Command(line);

// Goes on serving when standard input ends.
Thread.Sleep(Timeout.Infinite);
