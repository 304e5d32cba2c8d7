/*
 * Read-write cantilever description: nullable width, length, room temperature and pressure, plus
 * the tuning medium and a type string.
 */
using System;
using Telvanex.Shared.Units;

namespace Telvanex.ProjectViewer
{
	public interface ICantileverProperties
	{
		Length? CantileverWidth { get; set; }
		Length? CantileverLength { get; set; }
		Temperature? RoomTemperature { get; set; }
		Pressure? RoomPressure { get; set; }
		TuningEnvironment Medium { get; set; }
        string Type { get; set; }
	}
}
