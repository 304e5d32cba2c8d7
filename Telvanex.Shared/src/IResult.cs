namespace Telvanex.Shared
{
    /// <summary>
    /// Marks an object as a measurement result (stored or in memory).
    /// </summary>
    public interface IResult
    {
    }
}
