using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// Loads the plates the control software offers: the empty plate holder, the plate files shipped
	/// with the program (ShippedPlatesDirectory) and those the plate editor saved into
	/// CustomPlatesDirectory, which replace shipped ones of the same name. A plate file of type
	/// Probe opens as a ProbePlate.
	/// </summary>
	public class PlateLoader
	{
		private const string FileExtension = ".plate";

		public static string CustomPlatesDirectory { get; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvanex", "Plates");

		public static string ShippedPlatesDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Plates");

		public List<IPlate> Plates { get; } = new List<IPlate>();
		public List<IPlate> LeftPlates { get; } = new List<IPlate>();
		public List<IPlate> RightPlates { get; } = new List<IPlate>();
		public List<IPlate> DebugPlates { get; } = new List<IPlate>();

		/// <summary>
		/// Every plate fits both sides. Plates of type Debug only go to DebugPlates. A file that
		/// can't be read is skipped and its error returned.
		/// </summary>
		public List<Exception> Init()
		{
			var errors = new List<Exception>();
			foreach (var list in new[] { Plates, LeftPlates, RightPlates, DebugPlates })
			{
				list.Clear();
			}
			var plates = new List<IPlate> { new EmptyPlate() };
			foreach (var directory in new[] { ShippedPlatesDirectory, CustomPlatesDirectory }.Where(Directory.Exists))
			{
				foreach (var file in Directory.GetFiles(directory, "*" + FileExtension))
				{
					try
					{
						IPlate plate = UserPlate.Open(file);
						plate = plate.Type == PlateType.Probe ? new ProbePlate((UserPlate)plate) : plate;
						// A plate saved into CustomPlatesDirectory replaces the shipped one of its name.
						var list = plate.Type == PlateType.Debug ? DebugPlates : plates;
						list.RemoveAll(p => p.Name == plate.Name);
						list.Add(plate);
					}
					catch (Exception e)
					{
						errors.Add(new IOException($"The plate file {file} could not be loaded: {e.Message}", e));
					}
				}
			}
			Plates.AddRange(plates);
			LeftPlates.AddRange(plates);
			RightPlates.AddRange(plates);
			return errors;
		}
	}
}
