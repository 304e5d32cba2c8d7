namespace Telvanex.Actions.Print3D.Logging
{
    /// <summary>
    /// One sample of the bot's device capture stream: deflection [V], Z level and the state bits.
    /// </summary>
    public readonly struct PrintTick
    {
        public PrintTick(double deflection, double zLevel, int state)
        {
            Deflection = deflection;
            ZLevel = zLevel;
            State = state;
        }

        public double Deflection { get; }

        public double ZLevel { get; }

        public int State { get; }
    }
}
