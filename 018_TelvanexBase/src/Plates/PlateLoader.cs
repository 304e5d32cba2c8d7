using System;
using System.Collections.Generic;
using System.IO;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// Loads the plates the control software offers: the empty plate holder and the plate files
	/// the plate editor saved into CustomPlatesDirectory.
	/// </summary>
	public class PlateLoader
	{
		private const string FileExtension = ".plate";

		public static string CustomPlatesDirectory { get; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvanex", "Plates");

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
			if (Directory.Exists(CustomPlatesDirectory))
			{
				foreach (var file in Directory.GetFiles(CustomPlatesDirectory, "*" + FileExtension))
				{
					try
					{
						var plate = UserPlate.Open(file);
						(plate.Type == PlateType.Debug ? DebugPlates : plates).Add(plate);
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
