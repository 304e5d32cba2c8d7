using System.Collections.Generic;
using System.Linq;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// A holder for probes, each at its own location.
	/// </summary>
	public class ProbePlate : PlateBase, IProbePlate
	{
		public ProbePlate(string name, IEnumerable<ProbeLocation> probes) : base(name, PlateType.Probe, DefaultSize)
		{
			Probes = probes.ToList();
		}

		public IEnumerable<ProbeLocation> Probes { get; }

		public override bool IsProbeHolderPlate => true;
	}

	public class ProbeLocation
	{
		public ProbeLocation(string tag, PlatePos2D probeCenter)
		{
			Tag = tag;
			ProbeCenter = probeCenter;
		}

		public string Tag { get; }
		public PlatePos2D ProbeCenter { get; }

		/// <summary>
		/// Whether the probe takes part in the stage calibration.
		/// </summary>
		public bool IsSelected { get; set; }
	}
}
