using System.Collections.Generic;

namespace Telvanex.Shared.Data
{
    /// <summary>
    /// One acquisition group.
    /// </summary>
    /// <remarks>
    /// An acquisition group contains one or two channels.
    /// </remarks>
    public class AcqGrp
    {
        /// <summary>
        /// These tags mark ramp portions or measurement phases; UserTag may hold these or any other
        /// caller-defined value.
        /// </summary>
        public const string TagFwd = "fwd";
        public const string TagBwd = "bwd";
        public const string TagPause = "pause";
        public const string TagFreqSweep = "freqsweep";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="userTag">User tag.  May not be null.</param>
        /// <param name="channels">Channel(s).</param>
        public AcqGrp(string userTag, IEnumerable<AcqDat> channels, double samplingRate)
        {
            // The sampling rate applies to every channel in the group.
            this.SamplingRate = samplingRate;
            UserTag = userTag;
            // Stored as given and not copied; a lazy sequence is re-run on every enumeration.
            Channels = channels;
        }

        /// <summary>
        /// Gets the sampling rate.
        /// </summary>
        public double SamplingRate { get; }

        /// <summary>
        /// The user tag contains an identifier that can be used to perform actions that are specific for a particular moment and channel of a
        /// measurement.  There are two special tags that are defined with the acquisition :
        /// <c>TagFwd</c> means that the channel contains data during the forward portion of the ramp.
        /// <c>TagBwd</c> means that the channel contains data during the backward portion of the ramp.
        /// </summary>
        public string UserTag { get; }

        /// <summary>
        /// Gets the collection of channels that hold deflection and i-current-data.
        /// </summary>
        public IEnumerable<AcqDat> Channels { get; }
    }
}
