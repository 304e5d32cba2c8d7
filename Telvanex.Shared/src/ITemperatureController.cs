namespace Telvanex.Shared {
    /// <summary>
    /// Interface for a temperature controller driver.
    /// </summary>
    public interface ITemperatureController : IDriver {
        /// <summary>
        /// Sets the temperature setpoint.
        /// </summary>
        /// <param name="temperature">the temperature</param>
        void SetTemperatureSetpoint(float temperature);
        /// <summary>
        /// Gets the current temperature setpoint.
        /// </summary>
        /// <returns>the temperature</returns>
        float GetTemperatureSetpoint();
        /// <summary>
        /// Gets the actual temperature.
        /// </summary>
        /// <returns>the temperature</returns>
        float GetTemperature();
        /// <summary>
        /// Gets the actual amount of heat power used.
        /// </summary>
        /// <returns>temperature controller heat power. Between 0 and 100 (%)</returns>
        float GetPercentageOfUsedPower();
        /// <summary>
        /// Connect to ipAddress
        /// </summary>
        void Connect(string ipAddress);
        /// <summary>
        /// Disconnect
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Turn temperature control on
        /// </summary>
        void TurnTemperatureControlOn();
        /// <summary>
        /// Turn temperature control off
        /// </summary>
        void TurnTemperatureControlOff();
        /// <summary>
        /// Returns if control mode is active
        /// </summary>
        /// <returns>true if control mode active</returns>
        bool IsControlModeActive();
    }
}
