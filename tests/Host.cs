using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SpiritAnimism.Example;
using Xunit;

// The world and the mod's state are one per process, as in the game: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpiritAnimism.Tests;

/// Starts the example's world in a fresh config folder and plays its actions,
/// returning what they printed.
internal static class Host
{
    /// <summary>
    /// A fresh GUID folder per test keeps config files written by one test out of the next.
    /// </summary>
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "spiritanimism-tests", Guid.NewGuid().ToString("N"));

    public static World Start(string folder, out string printed, params Assembly[] otherPlugins)
    {
        World? world = null;
        // Construction runs inside Capture so load-time messages reach the caller. The world is
        // assigned in the lambda, hence the null-forgiving return.
        printed = Capture(() => world = new World(folder, otherPlugins));
        return world!;
    }

    public static World Start() => Start(NewFolder(), out _);

    public static string Play(this World world, params string[] actions) =>
        Capture(() => Array.ForEach(actions, world.Act));

    /// The lines of status that start with the given words.
    public static string[] Status(this World world, string start) =>
        world.Play("status").Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.StartsWith(start)).ToArray();

    /// Edits one key of a section in a file laid out as sections of "Key = value" lines.
    public static void Edit(string path, string section, string key, string value)
    {
        string text = File.ReadAllText(path);
        // The section body runs up to the next '['. Section and key go into the pattern unescaped,
        // so they must hold no regex metacharacters.
        Match body = Regex.Match(text, $@"\[{section}\][^\[]*");
        Rewrite(path, text[..body.Index] + Regex.Replace(body.Value, $@"(?m)^{key} = .*$", $"{key} = {value}") +
            text[(body.Index + body.Length)..]);
    }

    /// Writes the file as a player would, a moment after the game last did, so
    /// that its write time changes.
    public static void Rewrite(string path, string text)
    {
        System.Threading.Thread.Sleep(50);
        File.WriteAllText(path, text);
    }

    public static string Capture(Action action)
    {
        TextWriter before = System.Console.Out;
        var printed = new StringWriter();
        System.Console.SetOut(printed);
        // Console.Out is restored even when an action throws, so later tests still print to the
        // real console.
        try { action(); }
        finally { System.Console.SetOut(before); }
        return printed.ToString();
    }
}
