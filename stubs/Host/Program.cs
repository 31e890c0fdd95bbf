// Host stand-in: does what BepInEx's IL2CPP chainloader and the game do for the plug-in, then steps frames.
// Usage: Host [BepInEx folder] [--mtfo <rundown folder>]; each line of standard input names a KeyCode to press
// for one frame; the end of input quits the game.
using System.Collections.Concurrent;
using UnityEngine;

var args0 = args.ToList();
string rundown = null;
var mtfo = args0.IndexOf("--mtfo");
if (mtfo >= 0) { rundown = args0[mtfo + 1]; args0.RemoveRange(mtfo, 2); }
var root = Path.GetFullPath(args0.FirstOrDefault() ?? Path.Combine(Environment.CurrentDirectory, "BepInEx"));

Host.GameHost.Start(root, rundown);

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line.Trim());
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!lines.IsCompleted)
{
    while (lines.TryTake(out var key))
        if (Enum.TryParse<KeyCode>(key, true, out var code)) Engine.PressKey(code);
    Host.GameHost.Frame();
    Thread.Sleep(16);
}
Application.Quit();
return 0;
