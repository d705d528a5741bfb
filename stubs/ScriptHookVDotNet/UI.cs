// Stand-in for the game's .NET script host, not the real thing: what would be shown on screen is written to standard output.
using System;

namespace GTA.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500) { Console.WriteLine("[host] subtitle: " + message); }
    }
}
