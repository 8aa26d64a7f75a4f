// The start: builds the stand-in world, loads MorphMod as BepInEx does, and runs the commands typed
// on standard input, one a line, printing what the player sees.

var host = new Host();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
        continue;
    System.Console.WriteLine("> " + line);
    foreach (var output in host.Run(line))
        System.Console.WriteLine(output);
}
host.Unload();
