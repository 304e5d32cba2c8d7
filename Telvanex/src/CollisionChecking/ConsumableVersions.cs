namespace Telvanex.CollisionChecking
{
    /// <summary>Version of the iontip (cantilever and chips) the clearance model describes.</summary>
    public enum IontipVersion
    {
        V2 = 2
    }
}

namespace Telvanex.Settings
{
    /// <summary>Version of the plastic adapter holding the iontip; stored in the settings as its number.</summary>
    public enum AdapterVersion
    {
        V3 = 3
    }
}
