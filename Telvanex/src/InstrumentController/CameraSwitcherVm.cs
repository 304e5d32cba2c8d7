using System.ComponentModel;
using Telvanex.Settings;

namespace Telvanex.InstrumentController
{
    /// <summary>
    /// Shows the instrument controller's active camera and switches it.
    /// </summary>
    public class CameraSwitcherVm : INotifyPropertyChanged
    {
        private readonly InstrumentController controller;

        public CameraSwitcherVm(InstrumentController controller)
        {
            this.controller = controller;
            controller.PropertyChanged += (s, e) => OnChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsEnabled => controller.IsCameraSwitchEnabled;

        public string CameraName => controller.ActiveCamera + " camera";

        public bool IsTopCamera
        {
            get { return controller.ActiveCamera == CameraPositions.Top; }
            set
            {
                controller.ToCam(value ? CameraPositions.Top : CameraPositions.Bottom);
                // A failed switch leaves the camera as it was; the toggle follows it back.
                OnChanged();
            }
        }

        private void OnChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
