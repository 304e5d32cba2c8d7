/*
 * Holds the current settings object for each instrument subsystem and raises PropertyChanged
 * whenever one of them is replaced, so bound views can refresh. GetActiveDriverSettings yields all
 * of them as IDriverSettings in a fixed order, using the active entry for cameras and microscopes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Telvanex.Devices;
using Telvanex.Shared;

namespace Telvanex.Settings
{
	public class InstrumentSettingsVM : INotifyPropertyChanged
	{
		private MultiCameraSettings cameraSettings;
		public MultiCameraSettings CameraSettings
		{
			get { return cameraSettings; }
			// Each setter raises the event on every assignment, even for the same instance;
			// changes made inside a settings object are not reported here.
			set { cameraSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CameraSettings))); }
		}

		private MultiMicroscopeSettings microscopeSettings;
		public MultiMicroscopeSettings MicroscopeSettings
		{
			get { return microscopeSettings; }
			set { microscopeSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MicroscopeSettings))); }
		}

		private IBotSettings botSettings;
		public IBotSettings BotSettings
		{
			get { return botSettings; }
			set { botSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BotSettings))); }
		}

		private Printer3DSettingsV1 printer3DSettings;
		public Printer3DSettingsV1 Printer3DSettings
		{
			get { return printer3DSettings; }
			set { printer3DSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Printer3DSettings))); }
		}

		private MappingSettingsV1 mappingSettings;
		public MappingSettingsV1 MappingSettings
		{
			get { return mappingSettings; }
			set { mappingSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MappingSettings))); }
		}

		private IPressureControllerSettings pressureSettings;
		public IPressureControllerSettings PressureControllerSettings
		{
			get { return pressureSettings; }
			set { pressureSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PressureControllerSettings))); }
		}

		private PipelineSettings pipelineSettings;
		public PipelineSettings VideoPipelineSettings
		{
			get { return pipelineSettings; }
			set { pipelineSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VideoPipelineSettings))); }
		}

		private LayoutSettings layoutSettings;
		public LayoutSettings LayoutSettings
		{
			get { return layoutSettings; }
			set { layoutSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LayoutSettings))); }
		}

		private LocationsInFileSystem locationsInFileSystem;
		public LocationsInFileSystem LocationsInFileSystemSettings
		{
			get { return locationsInFileSystem; }
			set { locationsInFileSystem = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocationsInFileSystemSettings))); }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The iterator is lazy, so each property is read only when the enumeration reaches it.
		/// Nine items are yielded and unset properties come out as null, except that a null
		/// CameraSettings or MicroscopeSettings throws when its ActiveSettings is read.
		/// </summary>
		public IEnumerable<IDriverSettings> GetActiveDriverSettings()
		{
			// Only the active camera and microscope settings are included, not every entry in
			// those collections.
			yield return CameraSettings.ActiveSettings;
			yield return MicroscopeSettings.ActiveSettings;
			yield return BotSettings;
			yield return Printer3DSettings;
			yield return MappingSettings;
			yield return PressureControllerSettings;
			yield return VideoPipelineSettings;
			yield return LayoutSettings;
			yield return LocationsInFileSystemSettings;
		}
	}
}
