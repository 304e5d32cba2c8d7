/*
 * Represents a named group of driver presets and converts it to and from an XmlElement.
 * Deserialize checks the element, builds an instance through the private constructor and fills it
 * in DeserializeContent, which reads the Name attribute and each DriverPreset child. Serialize
 * writes the same shape by letting each driver preset append itself. Equality and ordering look
 * only at Name.
 */
using Telvanex.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml;

namespace Telvanex.Settings
{
	public class Preset : INotifyPropertyChanged, IEquatable<Preset>, IComparable<Preset>
	{
		public const String XML_ELEMENT = "Preset";
		public const String XML_ATTR_NAME = "Name";

		private String name;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] String propertName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertName));

        public String Name
		{
			get => name; 
			// Assigning the same value raises no event; a change raises PropertyChanged with
			// XML_ATTR_NAME, whose text matches the property name.
			set
			{
				if (String.Equals(name, value))
					return;
				name = value;
				NotifyPropertyChanged(XML_ATTR_NAME);
			}
		}

		public List<IDriverPreset> DriverPresets { get; set; }


		/// <summary>
		/// Used by Deserialize, which fills Name and DriverPresets afterwards.
		/// </summary>
		private Preset() { }


		public Preset(String name, IEnumerable<IDriverPreset> driverPresets)
		{
			Name = name;
			// The sequence is copied into a new list, so later changes to the caller's collection
			// are not seen here.
			DriverPresets = new List<IDriverPreset>(driverPresets);
		}

		#region serialization
		public static Preset Deserialize(XmlNode node)
		{
			if (node == null)
				throw new ArgumentNullException(nameof(node));
			if (!(node is XmlElement thisNode))
				throw new ArgumentException($"argument is not a {typeof(XmlElement)}", nameof(node));
			if (!Equals(XML_ELEMENT, thisNode.Name))
				throw new SerializationException($"Unexpected start element '{thisNode.Name}' during deserialization of '{XML_ELEMENT}'");
			var result = new Preset();
			result.DeserializeContent(thisNode);
			// A preset with no driver presets, or whose driver presets all fail to load, yields
			// null instead of an empty preset.
			return result.DriverPresets.Count > 0 ? result : null;
		}

		public void Serialize(XmlDocument doc, XmlNode parentNode)
		{
			if (parentNode == null)
				throw new ArgumentNullException(nameof(parentNode));
			XmlElement selfNode = doc.CreateElement(XML_ELEMENT);
			XmlAttribute attr = doc.CreateAttribute(XML_ATTR_NAME);
			attr.Value = Name;
			selfNode.SetAttributeNode(attr);
			foreach (var driverPreset in DriverPresets)
			{
				driverPreset.Serialize(doc, selfNode);
			}
			// The element is attached to the parent only after its attribute and children are
			// built.
			parentNode.AppendChild(selfNode);
        }
		private void DeserializeContent(XmlElement thisNode)
		{
			var nameNode = thisNode.GetAttributeNode(XML_ATTR_NAME);
			if (nameNode == null)
				throw new SerializationException($"'{XML_ATTR_NAME}' attribute was not found on element '{XML_ELEMENT}' during deserialization of 'Preset'");
			Name = nameNode.Value;

			// Selects child elements named DriverPreset. Entries for which DeserializePreset
			// returns null are dropped, so the list can be shorter than the number of nodes.
			var driverNodes = thisNode.SelectNodes(nameof(DriverPreset));
			this.DriverPresets = new List<IDriverPreset>(driverNodes.Count);
			for (int i = 0; i < driverNodes.Count; i++)
			{
				var newPreset = DriverPreset.DeserializePreset(driverNodes[i]);
				if (newPreset != null)
					this.DriverPresets.Add(newPreset);
			}
		}

		#endregion serialization

		#region interface methods

		/// <summary>
		/// Two presets are equal when their names match, whatever their driver presets hold.
		/// </summary>
		public bool Equals(Preset other)
		{
			return other != null && Name == other.Name;
		}


		/// <summary>
		/// Orders by Name using string comparison; a null other sorts after this preset.
		/// </summary>
		public int CompareTo(Preset other)
		{
			return other == null ? -1 : Name.CompareTo(other.Name);
		}
		#endregion interface methods

		#region system methods

		public override string ToString()
		{
			return Name;
		}
		#endregion system methods
	}
}
