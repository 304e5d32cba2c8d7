using System;

namespace Telvanex.Data.Entities
{
	/// <summary>
	/// Represents another table which should hold additional information as Xml for a specific result
	/// </summary>
	public class ResultSetting
	{
		/// <summary>
		/// Filled in when the setting is saved; used to link the setting to its result.
		/// </summary>
		public int Id { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public string Data { get; set; }
	}
}
