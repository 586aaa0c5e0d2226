// Stand-in for the remote-viewer program that LanmeVex starts for a session (RpcAppConnect), for
// running and testing LanmeVex on this machine; not the real viewer.
// Reads the start parameters, one line of JSON on standard input, prints them (and appends them to
// the file named by REMOTE_VIEWER_OUT, when set) and runs until it is closed.
using System.Text.Json.Nodes;

string line = Console.In.ReadLine() ?? "";
var printed = new List<string> { "remote viewer started with:" };
foreach (var (name, value) in JsonNode.Parse(line)!.AsObject())
    printed.Add($"  {name}: {value?.ToJsonString()}");
foreach (var text in printed)
    Console.WriteLine(text);
string? outFile = Environment.GetEnvironmentVariable("REMOTE_VIEWER_OUT");
if (outFile != null)
    File.AppendAllLines(outFile, printed);
Thread.Sleep(Timeout.Infinite);
