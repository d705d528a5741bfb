// Stand-in for the game's .NET script host, NOT the real thing: a subtitle is written to standard output
// when it appears, not again while the mod keeps showing the same one.
using System;

namespace GTA.UI
{
    public static class Screen
    {
        static string shown; static int shownUntil;
        public static void ShowSubtitle(string message, int duration)
        {
            int now = Game.GameTime;
            if (message != shown || now > shownUntil + 500) Console.WriteLine("[host] subtitle: " + message);
            shown = message; shownUntil = now + duration;
        }
    }
}
