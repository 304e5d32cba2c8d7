namespace Telvanex.Base.Utils
{
    /// <summary>
    /// Holds whether the program runs as a development build, for the help it offers.
    /// </summary>
    public static class HelpProvider
    {
        public static bool DevMode { get; private set; }

        public static void SetDevMode(bool isDevMode)
        {
            DevMode = isDevMode;
        }
    }
}
