namespace LoinclothOfShame
{
    internal static class ShameAnnouncer
    {
        /// <summary>A message in the middle of the screen, through the game's MessageHud.</summary>
        public static void Center(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }
}
