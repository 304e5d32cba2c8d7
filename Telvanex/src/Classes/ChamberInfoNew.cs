using System;
using Telvanex.Settings;

namespace Telvanex.Classes
{
    /// <summary>
    /// The printing chamber in use. Its id is kept in the chamber settings, so the last chamber
    /// comes back after a restart; printing and mapping need it confirmed.
    /// </summary>
    public class ChamberInfoNew
    {
        private readonly SettingsHandler settings;
        private string chamberId;
        private bool isChamberIDConfirmed;

        public ChamberInfoNew(string chamberId, SettingsHandler settings)
        {
            this.settings = settings;
            this.chamberId = chamberId;
        }

        /// <summary>
        /// Raised when the chamber id gets confirmed or unconfirmed.
        /// </summary>
        public event Action<bool> ChamberIDConfirmationChange;

        /// <summary>
        /// Setting the id also stores it in the chamber settings.
        /// </summary>
        public string ChamberID
        {
            get => chamberId;
            set
            {
                chamberId = value;
                settings.ChamberSettings.ChamberID = value;
            }
        }

        public bool IsChamberIDConfirmed
        {
            get => isChamberIDConfirmed;
            set
            {
                isChamberIDConfirmed = value;
                ChamberIDConfirmationChange?.Invoke(value);
            }
        }

        public void SetChamberValue(string chamberId) => ChamberID = chamberId;
    }
}
