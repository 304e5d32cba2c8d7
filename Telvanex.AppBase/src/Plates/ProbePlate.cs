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

		/// <summary>
		/// A plate file of type Probe: each point inside its shapes is a probe location, tagged with
		/// the shape pattern's name and a running number (e.g. "Holder 2").
		/// </summary>
		public ProbePlate(UserPlate file) : base(file.Name, PlateType.Probe, file.Size)
		{
			Description = file.Description;
			MergeFrom(file);
			Probes = file.Layers.SelectMany(l => l.Patterns)
				.Where(p => (p.Repeatable as Shape)?.Points != null)
				.SelectMany(p => p.Origins().SelectMany(c => ((Shape)p.Repeatable).Points.Origins()
					.Select(o => new PlatePos2D(c.X + o.X, c.Y + o.Y)))
					.Select((pos, i) => new ProbeLocation(p.Name + " " + (i + 1), pos)))
				.ToList();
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
