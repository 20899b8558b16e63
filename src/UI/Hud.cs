namespace LethalZero.UI
{
    internal static class Hud
    {
        /// <summary>
        /// Shows a tip on the game's HUD. Before the HUD exists (or after it is gone) the line
        /// goes to the log instead, so the message is never lost.
        /// </summary>
        internal static void Tip(string header, string body, bool warning)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.DisplayTip(header, body, warning);
                return;
            }

            if (warning) Plugin.Log.LogWarning(header + ": " + body);
            else Plugin.Log.LogInfo(header + ": " + body);
        }
    }
}
