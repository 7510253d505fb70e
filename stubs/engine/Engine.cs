// Stand-in for the game's engine (engine.exe), which is not rebuilt here: no renderer and no game.
// It records what the launcher hands it in engine.log and plays the game's part from the pack:
// the pack's first line is the exit code, its further lines the update staged in game.next.pck.
using System;
using System.IO;
using System.Linq;

internal static class Engine {
    private static int Main(string[] args) {
        File.AppendAllText("engine.log", string.Join(" ", args) + " BHT_LAUNCHER_PROTOCOL=" + Environment.GetEnvironmentVariable("BHT_LAUNCHER_PROTOCOL") + Environment.NewLine);
        int movie = Array.IndexOf(args, "--write-movie");
        if (movie >= 0) {
            File.Create(args[movie + 1]).Dispose();
        }
        string pack = args[Array.IndexOf(args, "--main-pack") + 1];
        string[] lines = File.ReadAllLines(pack);
        if (lines.Length > 1) {
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(pack), "game.next.pck"), lines.Skip(1));
        }
        return int.Parse(lines[0]);
    }
}
