// The game's part for the plugin: it starts the plugin as the BepInEx loader would, loads a world,
// then reads commands from standard input, one a line, and turns them into what a player does.
// Every `wait` runs frames of 0.1 s and prints a status line; README.md lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ToriiTracks;
using UnityEngine;

const long Me = 1, Other = 2;
var plugin = Chainloader.Start<ToriiTracksPlugin>();
World.Load(Me);
var sources = plugin.gameObject.GetComponents<AudioSource>(); // base music, horn, raid music
var signs = new Dictionary<string, Sign>();
Console.WriteLine($"plugin folder: {Path.GetDirectoryName(typeof(ToriiTracksPlugin).Assembly.Location)} (BaseMusic, HornSounds, RaidMusic)");
foreach (var entry in plugin.Config.Entries) Console.WriteLine($"setting: {entry.Key} = {entry.GetSerializedValue()}");

// Parsing with the invariant culture makes "0.5" read the same on every machine; text like "0,5"
// throws, and the loop below prints that as an error.
float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);
// Two words give the x and z of a ground point, and y is always 0, so "sign a 10 -4 Hi" stands at
// (10, 0, -4).
Vector3 At(string x, string z) => new Vector3(Num(x), 0f, Num(z));
Sign Find(string name) => signs.TryGetValue(name, out var s) ? s : throw new ArgumentException("no sign named " + name);
// Shows "-" for a source that is not playing or has no clip, so a stopped track and an empty
// source look the same.
string Clip(AudioSource source) => source.isPlaying && source.clip != null ? source.clip.name : "-";

void Frames(int count)
{
    // Each step moves the engine clock by 0.1 s, so the frame count times 0.1 is the time that
    // passes.
    for (int i = 0; i < count; i++) Engine.Step(0.1f);
}

void Status()
{
    var status = string.Format(CultureInfo.InvariantCulture,
        "t={0:0.0}s | base {1} {2:0.00} {3} | game music {4:0.00} | raid {5} {6:0.00} | horn {7} {8:0.00} | banner \"{9}\" | event {10}",
        Time.time, Clip(sources[0]), sources[0].volume, sources[0].State, MusicMan.instance.MusicVolume, Clip(sources[2]), sources[2].volume,
        sources[1].OneShotClip?.name ?? "-", sources[1].OneShotClip != null ? sources[1].OneShotVolume : 0f,
        MessageHud.instance.m_biomeMessages.LastOrDefault() ?? "-", RandEventSystem.instance.CurrentEvent ?? "-");
    // Sign markers are listed only while the local player is in build mode.
    if (Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode())
    {
        foreach (var (name, sign) in signs)
        {
            // Searches the sign and then its children, taking the first projector found.
            var marker = sign.gameObject.GetComponentInChildren<CircleProjector>();
            if (marker != null)
                status += string.Format(CultureInfo.InvariantCulture, " | marker {0} {1} r={2} segments={3}",
                    name, marker.gameObject.activeSelf ? "shown" : "hidden", marker.m_radius, marker.m_nrOfSegments);
        }
    }
    Console.WriteLine(status);
}

void Window(bool sayWhenClosed)
{
    foreach (var drawn in GUILayout.Drawn) Console.WriteLine(drawn);
    // `wait` passes false, so frames that draw nothing print nothing; the input commands pass
    // true, so the user hears that no window opened.
    if (GUILayout.Drawn.Count == 0 && sayWhenClosed) Console.WriteLine("no window open");
}

void Act(Action action)
{
    action();
    // Pressed keys and queued clicks, text and slider values last one frame. The first frame
    // handles them, and the second frame's OnGUI draws the result that Window then prints.
    Frames(2);
    Window(true);
}

string input;
// The loop ends when standard input ends, because ReadLine then returns null.
while ((input = Console.ReadLine()) != null)
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // The input is trimmed, the first word is cut off, and the remainder is trimmed again, so
    // inner spacing is kept: "type  hello  world" gives "hello  world".
    string rest = words.Length > 1 ? input.Trim().Substring(words[0].Length).Trim() : "";
    try
    {
        switch (words[0])
        {
            case "sign":
            case "othersign":
                // Words 2 and 3 place the sign, and all later words, joined by single spaces, are
                // its text. Reusing a name points that name at the new sign.
                signs[words[1]] = World.BuildSign(At(words[2], words[3]), string.Join(" ", words.Skip(4)), words[0] == "sign" ? Me : Other);
                break;
            case "walk":
                Player.m_localPlayer.transform.position = At(words[1], words[2]);
                break;
            case "wait":
                // Seconds are turned into 0.1 s frames, so "wait 3" runs 30 frames and then prints
                // one status line.
                Frames((int)Math.Round(Num(words[1]) / 0.1f));
                Status();
                Window(false);
                break;
            case "set":
                // The value is split only at the first '=', so it may contain '='. A line with no
                // '=' fails on parts[1] and is reported as an error.
                var parts = rest.Split('=', 2);
                var setting = plugin.Config.Entries.FirstOrDefault(e => e.Key == parts[0].Trim()) ?? throw new ArgumentException("no setting named " + parts[0].Trim());
                setting.SetSerializedValue(parts[1].Trim());
                // The value is read back after the set, so the line shows what the setting holds
                // and not what was typed.
                Console.WriteLine($"{setting.Key} = {setting.GetSerializedValue()}");
                break;
            case "look":
                // "none" clears the hover. An unknown sign name throws from Find before anything
                // is printed.
                Player.m_localPlayer.SetHovering(rest == "none" ? null : Find(rest).gameObject);
                Console.WriteLine(rest == "none" ? "looking at nothing" : "hover: " + Find(rest).GetHoverText().Replace("\n", " / "));
                break;
            // Only the exact chord "alt+e" matches; any other `key` argument reaches the
            // unknown-command branch.
            case "key" when rest == "alt+e":
                Act(() => { Input.Press(KeyCode.LeftAlt); Input.Press(KeyCode.E); });
                break;
            case "click":
                Act(() => GUILayout.QueueClick(rest));
                break;
            case "type":
                Act(() => GUILayout.QueueText(rest));
                break;
            case "slide":
                Act(() => GUILayout.QueueSlider(Num(rest)));
                break;
            case "build":
                Player.m_localPlayer.SetPlaceMode(rest == "on");
                break;
            case "remove":
                UnityEngine.Object.Destroy(Find(rest).gameObject);
                // The name is dropped as well, so a later look or remove of it reports "no sign
                // named".
                signs.Remove(rest);
                break;
            case "master":
                PlayerPrefs.SetFloat("MasterVolume", Num(rest));
                break;
            case "logout":
                World.Logout();
                break;
            case "login":
                World.Login(Me);
                break;
            case "raid":
                RandEventSystem.instance.SetRandomEventByName(words[1], At(words[2], words[3]));
                break;
            case "raidend":
                RandEventSystem.instance.ResetRandomEvent();
                break;
            case "sleep":
                Game.instance.SleepStart();
                break;
            case "wake":
                Game.instance.SleepStop();
                break;
            default:
                Console.WriteLine("error: unknown command: " + input);
                break;
        }
    }
    catch (Exception e)
    {
        // Every failure, including too few words (which throws IndexOutOfRangeException), prints
        // one error line and the next command is read.
        Console.WriteLine($"error: {input}: {e.Message}");
    }
}
