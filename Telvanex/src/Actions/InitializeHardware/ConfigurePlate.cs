namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// A named step of a script in which the operator inserts a plate on the right plate holder
    /// (e.g. "Insert Well Plate", "Insert Probe Holder").
    /// </summary>
    public class ConfigurePlate : ConfigureProbePlate
    {
        public ConfigurePlate(string name) : base(name)
        {
        }
    }
}
