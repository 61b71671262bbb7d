// Stand-in for the game client, which is not rebuilt: built as Wow.exe and put into _retail_, it
// writes what the launcher handed it (arguments, the launch options in the registry, the game
// folder's .build.info) to Wow.log beside it, then stays up a short while as a running game would.
using Microsoft.Win32;

const string LaunchOptions = @"Software\Custom Game Server Dev\Battle.net\Launch Options\WoW";
string retail = AppDomain.CurrentDomain.BaseDirectory;
string buildInfo = Path.Combine(retail, "..", ".build.info");

var log = new List<string> { $"{DateTime.Now:O} started in {Environment.CurrentDirectory}", "arguments: " + string.Join(" ", args) };
using (var key = Registry.CurrentUser.OpenSubKey(LaunchOptions))
    foreach (string name in key?.GetValueNames() ?? [])
        log.Add($"launch option {name}: {key!.GetValue(name)}");
log.Add(".build.info: " + (File.Exists(buildInfo) ? File.ReadAllText(buildInfo).Trim() : "none"));
File.AppendAllLines(Path.Combine(retail, "Wow.log"), log);

Thread.Sleep(TimeSpan.FromSeconds(20));
