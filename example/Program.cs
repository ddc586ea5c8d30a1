// The start: does the host's part and no more. It starts the server side and the game client from
// stubs/ with PrivaFen loaded, and turns the player's typed lines into the client's input.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn;

// example [BEPINEX_FOLDER] [--product NAME] [--state FILE] [--hello token|silent|missing]
string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 ? args[i + 1] : fallback;
// The folder is the first argument unless that argument starts with "--", otherwise run/BepInEx
// under the current directory. Either way it is made absolute, so the path printed later is
// complete.
var root = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Path.Combine("run", "BepInEx"));
// The hello mode is parsed ignoring case, so "Silent" and "silent" both work. A value that names
// no mode makes Enum.Parse throw before anything starts.
var server = new GameServer(Option("--state", Path.Combine(AppContext.BaseDirectory, "character.json")),
    Enum.Parse<GameServer.Hello>(Option("--hello", "token"), true), Path.Combine(AppContext.BaseDirectory, "secrets.json"));
var client = new GameClient(root, Option("--product", "VRising"), gameDataFile: Path.Combine(AppContext.BaseDirectory, "gamedata.json"));
// This runs before the plug-in assembly is loaded, so the config file already holds the gate's
// address when the plug-in binds its settings.
PointLinkAtGate(Path.Combine(root, "config"), server.Gate.Address);
server.Attach(client);
client.Load(typeof(PrivaFen.Plugin).Assembly);
client.Run();
client.MainMenu();
client.JoinSession();
Console.WriteLine($"PrivaFen loaded; BepInEx folder {root}. Type help for the commands.");

string line;
while (Prompt() && (line = Console.ReadLine()) != null)
{
    // Splitting into at most three parts gives the command, one argument, and the rest of the
    // line. For example, "type 2 hello world" types "hello world" into field 2. RemoveEmptyEntries
    // lets extra spaces between words pass.
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    switch (parts[0].ToLowerInvariant())
    {
        case "screen": Console.Write(client.Screen()); break;
        case "chat": foreach (var said in client.Chat()) Console.WriteLine(said); break;
        // The text is the trimmed line after its first four characters, "say ", so "say  hi there"
        // sends " hi there" with its inner spacing kept.
        case "say": client.Do(() => GameServer.Say(client, line.Trim()[4..])); break;
        case "shift": client.UseAbility(3); break;
        case "input": Console.WriteLine(client.InputState()); break;
        case "recipes": Console.Write(client.Recipes()); break;
        // Only the word "pause" pauses the feed; any other argument, such as "resume", unpauses
        // it.
        case "feed": server.Feed.Paused = parts[1] == "pause"; break;
        // The list's lock is held while it is listed, so the server side cannot change it
        // mid-enumeration.
        case "heard": lock (server.Received) foreach (var (type, text) in server.Received) Console.WriteLine($"{type}: {text}"); break;
        case "click": Console.WriteLine(client.Click(int.Parse(parts[1])) ? "clicked" : "no such control"); break;
        case "type": Console.WriteLine(client.Type(int.Parse(parts[1]), parts.Length > 2 ? parts[2] : "") ? "typed" : "no such field"); break;
        case "unfocus": client.Unfocus(); break;
        case "mouse": client.MoveMouse(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture)); break;
        case "press": client.Press(); break;
        case "release": client.Release(); break;
        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture))); break;
        case "menu": client.ToggleGameMenu(); break;
        case "leave": client.LeaveSession(); client.MainMenu(); break;
        case "drop": client.DisposeWorld(); break;
        case "join": client.JoinSession(); break;
        case "unload": client.Unload(); break;
        case "gate":
            switch (parts.Length > 1 ? parts[1] : "")
            {
                case "drop": server.Gate.Drop(); break;
                case "restart": server.Gate.Restart(); break;
                // Refusing is switched on first, and then the open link is dropped.
                case "refuse": server.Gate.Refusing = true; server.Gate.Drop(); break;
                case "mute": server.Gate.Muted = true; break;
                case "unmute": server.Gate.Muted = false; break;
                case "status": Console.WriteLine(server.Gate.Status); break;
                // A section name the state does not hold yields null, which prints "no such
                // section".
                case "state": Console.WriteLine(server.State[parts[2]]?.ToJsonString() ?? "no such section"); break;
                default: Console.WriteLine("gate drop|restart|refuse|mute|unmute|status|state SECTION"); break;
            }
            break;
        // Quitting here returns from the top-level program. The Quit after the loop runs only when
        // input ends and ReadLine gives null.
        case "quit": Quit(); return;
        case "help":
            Console.WriteLine("screen | click N | type N TEXT | unfocus | mouse X Y | press | release | wait SECONDS | menu | leave | drop | join | unload | shift | input | recipes | chat | say TEXT | heard | feed pause|resume | gate drop|restart|refuse|mute|unmute|status|state SECTION | quit");
            break;
        default: Console.WriteLine("unknown command; type help"); break;
    }
}
Quit();

// The game quits; the server side tells how the link ended.
void Quit()
{
    client.Quit();
    // Waits at most 100 × 50 ms = 5 s for every connect to be matched by a close, then prints the
    // status either way.
    for (var i = 0; i < 100 && server.Gate.Closes < server.Gate.Connects; i++) Thread.Sleep(50);
    Console.WriteLine(server.Gate.Status);
}

// The user's part: the link's address setting points at this machine's gate, in the config file the
// plug-in will read (the old name's, while that one still waits to be moved).
static void PointLinkAtGate(string folder, string address)
{
    var cfg = Path.Combine(folder, "TorneLix.PrivaFen.cfg");
    var old = Path.Combine(folder, "zalvilia.PrivaFen.cfg");
    // The file under the new name is preferred. The old name's file is used only when the new one
    // is absent and the old one exists.
    if (!File.Exists(cfg) && File.Exists(old)) cfg = old;
    var text = File.Exists(cfg) ? File.ReadAllText(cfg) : "";
    var line = "LinkAddress = " + address;
    // In multiline mode every existing LinkAddress line is rewritten. With none, a [Connection]
    // section is appended. From an empty file this gives "\n[Connection]\nLinkAddress =
    // <address>\n".
    text = Regex.IsMatch(text, @"(?m)^LinkAddress = .*$") ? Regex.Replace(text, @"(?m)^LinkAddress = .*$", line) : text + "\n[Connection]\n" + line + "\n";
    Directory.CreateDirectory(Path.GetDirectoryName(cfg));
    File.WriteAllText(cfg, text);
}

// Always returns true; it sits in the loop condition only to print "> " before each read. The
// flush makes the prompt appear before ReadLine blocks.
static bool Prompt()
{
    Console.Write("> ");
    Console.Out.Flush();
    return true;
}
