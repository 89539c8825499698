// Stand-in for the game that the launcher starts: it writes its arguments and the PBR_* environment
// variables it was handed to game_run.txt beside itself, and ends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        List<string> lines = new List<string>();
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            if (((string)e.Key).StartsWith("PBR_")) lines.Add(e.Key + "=" + e.Value);
        lines.Sort(StringComparer.Ordinal);
        lines.Insert(0, "args=" + String.Join(" ", args));
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game_run.txt"), lines);
    }
}
