namespace Telvanex.Shared {
    /// <summary>
    /// Which settings file a block is written to: the global (administrated) or the user file.
    /// The settings classes write under names of their own; each of them stands for one of the two
    /// files, so that SettingsHandler, which saves only Global and User, reaches every block.
    /// </summary>
    public enum DriverSettingsType {
        Global,
        User,

        ServiceMode = Global,
        Main = Global,
        Default = Global,
        StageControl = Global,
        ChamberTemperatureController = Global,
        Local = Global,

        Experimenter = User,
        System = User,
        Except = User,
        Persistent = User,
        View = User,
        Chamber = User,
        Sensor = User,
        ExternalFilesLocations = User,
        IontipFlowMonitoring = User
    }
}
