/*
 * Stores ordered lists of string key/value pairs as XML inside a result setting and reads them
 * back. TryGetMetaData loads a result's settings and picks one by name; DeserializeStringTuple
 * turns its Data into pairs, and SerializeStringTuple with ToResultMetaData builds a setting in
 * the same format, a setting root holding entry elements that each contain a key and a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Data.Entities;
using System.Xml.Linq;
using System.Runtime.Serialization;

namespace Telvanex.Data.Results
{
	public static class MetaDataHelper
	{
		private const string ELEMENT_ROOT = "setting";
		private const string ELEMENT_ENTRY = "entry";

		private const string ELEMENT_KEY = "key";
		private const string ELEMENT_VALUE = "value";

		public static bool TryGetMetaData(Telvanex.Data.Entities.DBResult result, string metaDataName, out IList<Tuple<string, string>> data)
		{
			data = null;

			if (!result.HasSettings)
				return false;

			// Settings are reloaded from the loader on every call, not cached.
			result.LoadSettings();

			// The first setting whose name matches exactly is used; later duplicates are ignored.
			var metaDataSetting = result.Settings.FirstOrDefault(s => s.Name == metaDataName);
			if (metaDataSetting == null)
				return false;

			data = DeserializeStringTuple(metaDataSetting);
			return true;
		}

		public static ResultSetting ToResultMetaData(string metaDataName, IList<Tuple<string, string>> data)
		{

			return new ResultSetting
			{
				Name = metaDataName,
				Type = data.GetType().Name,
				Data = SerializeStringTuple(data)
			};
		}

		public static string SerializeStringTuple(IList<Tuple<string, string>> data)
		{
			var serializedTuples = new XDocument();
			serializedTuples.Add(new XElement(ELEMENT_ROOT));
			foreach (var tuple in data)
			{
				var entry = new XElement(ELEMENT_ENTRY);
				entry.Add(new XElement(ELEMENT_KEY, tuple.Item1));
				entry.Add(new XElement(ELEMENT_VALUE, tuple.Item2));
				serializedTuples.Root.Add(entry);
			}
			return serializedTuples.ToString();
		}

		public static IList<Tuple<string, string>> DeserializeStringTuple(ResultSetting resultSetting)
		{
			var tuples = new List<Tuple<string, string>>();
			try
			{
				var document = XDocument.Parse(resultSetting.Data);
				// Entries are read in document order; other elements under the root are skipped,
				// and an empty root yields an empty list.
				var entries = document.Root.Elements(ELEMENT_ENTRY);
				foreach (var entry in entries)
				{
					var key = entry.Element(ELEMENT_KEY);
					if (key == null)
						throw new SerializationException($"Missing '{ELEMENT_KEY}' element in {resultSetting.Name} (Id: {resultSetting.Id}).");
					var value = entry.Element(ELEMENT_VALUE);
					if (value == null)
						throw new SerializationException($"Missing '{ELEMENT_VALUE}' element in {resultSetting.Name} (Id: {resultSetting.Id}).");
					tuples.Add(Tuple.Create(key.Value, value.Value));
				}
			}
			catch (SerializationException)
			{ throw; }
			catch (Exception e)
			{
				// Any other failure, such as malformed XML or a null Data string, is wrapped so
				// callers see only SerializationException.
				throw new SerializationException($"Could not deserialize {resultSetting.Name} (Id: {resultSetting.Id}). See inner execption for details", e);
			}
			return tuples;
		}

	}
}
