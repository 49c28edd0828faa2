// The start: plays the host. Loads SpiritAnimism into a small world, then plays
// the actions read from standard input, one a line, until the input ends.
using SpiritAnimism.Example;

var world = new World(BepInEx.Paths.ConfigPath);
for (string? line; (line = System.Console.ReadLine()) != null;)
    world.Act(line);
