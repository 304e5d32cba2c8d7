namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// Part of the print head that limits the clearance above a point. The parts that can be hit
    /// lie in 0..7, as the collision engine keeps one flag per part.
    /// </summary>
    public enum ClearancePart
    {
        None = 0,
        PyramidTip = 1,
        Cantilever = 2,
        SiliconChip = 3,
        GlassChip = 4,
        PlasticConsumable = 5,
        PlasticLeftKnob = 6,
        PlasticRightKnob = 7,
        /// <summary>The reference voxel itself; never a part that is hit.</summary>
        CurrentVoxel = 8
    }

    public static class ClearancePartNames
    {
        /// <summary>Readable name of a part, or null for None and CurrentVoxel.</summary>
        public static string NameOf(ClearancePart part)
        {
            switch (part)
            {
                case ClearancePart.PyramidTip: return "Pyramid tip";
                case ClearancePart.Cantilever: return "Cantilever";
                case ClearancePart.SiliconChip: return "Silicon chip";
                case ClearancePart.GlassChip: return "Glass chip";
                case ClearancePart.PlasticConsumable: return "Plastic consumable";
                case ClearancePart.PlasticLeftKnob: return "Left knob";
                case ClearancePart.PlasticRightKnob: return "Right knob";
                default: return null;
            }
        }
    }
}
