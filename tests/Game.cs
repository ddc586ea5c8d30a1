using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>
/// The start, as a player runs it: the example program in its own process, fed typed lines; its
/// screen comes back on stdout and the loader's log on stderr.
/// </summary>
public sealed class Game : IDisposable
{
    readonly Process _process;
    readonly bool _ownsRoot;
    readonly StringBuilder _out = new(), _log = new();
    int _prompts;

    public string Root { get; }
    public string ConfigDir => Path.Combine(Root, "config");
    public string ConfigFile => Path.Combine(ConfigDir, "TorneLix.PrivaFen.cfg");

    /// <summary>A new BepInEx folder; write files into it with <see cref="Prepare"/> before <see cref="Start"/>.</summary>
    public Game(string root = null)
    {
        _ownsRoot = root == null;
        Root = root ?? Path.Combine(Path.GetTempPath(), "privafen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigDir);
        _process = new Process();
    }

    public Game Prepare(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return this;
    }

    public Game Start(params string[] extra)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        info.ArgumentList.Add(Root);
        foreach (var e in extra) info.ArgumentList.Add(e);
        _process.StartInfo = info;
        _process.Start();
        new Thread(() => Pump(_process.StandardOutput, _out, true)) { IsBackground = true }.Start();
        new Thread(() => Pump(_process.StandardError, _log, false)) { IsBackground = true }.Start();
        try { Wait(() => _prompts > 0, TimeSpan.FromSeconds(30), "the first prompt"); }
        catch (TimeoutException) { Assert.Fail("no prompt; stdout:\n" + _out + "\nlog:\n" + Log); }
        return this;
    }

    void Pump(StreamReader reader, StringBuilder into, bool countPrompts)
    {
        var buffer = new char[4096];
        int n;
        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
            lock (into)
            {
                into.Append(buffer, 0, n);
                if (countPrompts) _prompts = Regex.Matches(into.ToString(), @"(?<=^|\n|> )> ").Count;
            }
    }

    static void Wait(Func<bool> done, TimeSpan timeout, string what)
    {
        var until = DateTime.UtcNow + timeout;
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>Types one line and returns what it printed before the next prompt.</summary>
    public string Send(string line)
    {
        int before;
        int start;
        lock (_out) { before = _prompts; start = _out.Length; }
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
        Wait(() => { lock (_out) return _prompts > before; }, TimeSpan.FromSeconds(30), line);
        lock (_out)
        {
            var text = _out.ToString(start, _out.Length - start);
            return text.Substring(0, text.LastIndexOf("> ", StringComparison.Ordinal));
        }
    }

    public string Screen() => Send("screen");

    public string Log { get { lock (_log) return _log.ToString(); } }

    public string Output { get { lock (_out) return _out.ToString(); } }

    /// <summary>Polls the screen until it matches; returns that screen.</summary>
    public string WaitScreen(string pattern, double seconds = 15)
    {
        string screen = null;
        try { Wait(() => Regex.IsMatch(screen = Screen(), pattern), TimeSpan.FromSeconds(seconds), pattern); }
        catch (TimeoutException) { Assert.Fail($"the screen never matched {pattern}:\n{screen}\nlog:\n{Log}"); }
        return screen;
    }

    public void WaitLog(string pattern, double seconds = 15)
    {
        try { Wait(() => Regex.IsMatch(Log, pattern), TimeSpan.FromSeconds(seconds), pattern); }
        catch (TimeoutException) { Assert.Fail($"the log never matched {pattern}:\n{Log}"); }
    }

    /// <summary>Types a line again and again until what it prints matches the pattern; returns that.</summary>
    public string Until(string line, string text, double seconds = 10)
    {
        var output = "";
        try { Wait(() => Regex.IsMatch(output = Send(line), text), TimeSpan.FromSeconds(seconds), line + " to print " + text); }
        catch (TimeoutException) { Assert.Fail($"{line} never printed {text}; last:\n{output}"); }
        return output;
    }

    /// <summary>The index the screen gives the first control whose line matches.</summary>
    public int Control(string screen, string pattern, bool last = false)
    {
        var all = Regex.Matches(screen, @"(?m)\[(\d+)\] (?:" + pattern + ")");
        Assert.True(all.Count > 0, $"no control {pattern} on the screen:\n{screen}");
        return int.Parse(all[last ? all.Count - 1 : 0].Groups[1].Value);
    }

    /// <summary>The first control matching the pattern after the line that holds the anchor text.</summary>
    public int After(string screen, string anchor, string pattern)
    {
        var at = screen.IndexOf(anchor, StringComparison.Ordinal);
        Assert.True(at >= 0, $"no {anchor} on the screen:\n{screen}");
        return Control(screen.Substring(at), pattern);
    }

    /// <summary>Opens a section from the window's rail, below the top bar's buttons of the same name.</summary>
    public string Nav(string section)
    {
        Send("click " + Control(Screen(), section + "$", last: true));
        return Screen();
    }

    public string Click(string pattern) => Send("click " + Control(Screen(), pattern));

    /// <summary>Clicks through controls in turn, each found on the screen the last click left.</summary>
    public string Open(params string[] patterns)
    {
        foreach (var p in patterns) Click(p);
        return Screen();
    }

    /// <summary>Waits until the gate's record of a section holds the text, then lets the answer reach the client.</summary>
    public void GateHas(string section, string text)
    {
        for (var i = 0; i < 100 && !Send("gate state " + section).Contains(text); i++) Send("wait 0.1");
        Assert.Contains(text, Send("gate state " + section));
        Send("wait 0.3");
    }

    /// <summary>Waits until the plug-in's config file holds the text (the game may be writing it just then).</summary>
    public void ConfigHas(string text)
    {
        string cfg = "";
        try { Wait(() => { try { cfg = File.ReadAllText(ConfigFile); } catch (IOException) { } return cfg.Contains(text); }, TimeSpan.FromSeconds(5), text); }
        catch (TimeoutException) { Assert.Fail($"the config never held {text}:\n{cfg}"); }
    }

    /// <summary>A copy of the sample character with some fields changed, for --state.</summary>
    public string State(Action<System.Text.Json.Nodes.JsonObject> change)
    {
        var state = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "character.json"))).AsObject();
        change(state);
        var path = Path.Combine(Root, "character.json");
        File.WriteAllText(path, state.ToJsonString());
        return path;
    }

    /// <summary>Ends the process as the player does, with quit; true when it exited by itself.</summary>
    public bool Quit()
    {
        if (_process.HasExited) return true;
        _process.StandardInput.WriteLine("quit");
        _process.StandardInput.Flush();
        return _process.WaitForExit(10000);
    }

    public void Dispose()
    {
        if (!Quit()) _process.Kill(true);
        _process.Dispose();
        if (_ownsRoot) try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
