using Telvanex.Shared;

namespace Telvanex.Drivers.WatlowTemperatureController
{
    /// <summary>
    /// Driver for the controller over Modbus TCP; Connect must run before any read or write, or the
    /// client field is null.
    /// </summary>
    public class WatlowTemperatureControllerDriver : ITemperatureController
    {
        private double powerPercentage = 20;
        private double temperature = 10;
        private double rotationTemp = 0;
        private double rotationPower = 0;
        private EasyModbus.ModbusClient ModbusClient;

        private bool inPositivTemp = true;
        private bool inPositivPow = true;

        /// <summary>
        /// Modbus TCP port of the controller; 502 is the standard Modbus TCP port.
        /// </summary>
        public static int Port { get; set; } = 502;

        public void Connect(string ipAddress)
        {
            ModbusClient = new EasyModbus.ModbusClient(ipAddress, Port);
            ModbusClient.Connect();
        }

        public void Disconnect()
        {
            // Null-conditional so Disconnect and Dispose do nothing when Connect was never called.
            ModbusClient?.Disconnect();
        }

        public float GetTemperature()
        {
            // The two registers are combined low word first into one float.
            return ModbusClient.ReadHoldingRegisters32BValueNotConvertedByMe(240, EasyModbus.ModbusClient.RegisterOrder.LowHigh);
        }

        public float GetPercentageOfUsedPower()
        {
            return ModbusClient.ReadHoldingRegisters32BValueNotConvertedByMe(262, EasyModbus.ModbusClient.RegisterOrder.LowHigh);
        }

        public void SetTemperatureSetpoint(float temp)
        {
            // 32 Bit value as two 16-bit registers, low word first like the reads (LowHigh).
            int bits = BitConverter.SingleToInt32Bits(temp);
            ModbusClient.WriteMultipleRegisters(2160, [bits & 0xFFFF, bits >>> 16]);
        }

        public float GetTemperatureSetpoint()
        {
            return ModbusClient.ReadHoldingRegisters32BValueNotConvertedByMe(202, EasyModbus.ModbusClient.RegisterOrder.LowHigh);
            
        }

        public void TurnTemperatureControlOn()
        {          
            // Two registers are written, low word first; the zero fills the upper word.
            ModbusClient.WriteMultipleRegisters(1880, [10, 0]); // 10 = value for turning the temp control on 
        }

        public void TurnTemperatureControlOff()
        {
            ModbusClient.WriteMultipleRegisters(1880, [62, 0]); // 62 = value for turning the temp control off
        }

        public bool IsControlModeActive()
        {
            // Only the first of the two read registers is checked; value 10 matches what
            // TurnTemperatureControlOn writes.
            int[] controlMode = ModbusClient.ReadHoldingRegisters(1882, 2); // 1882 = register where the info about current control mode is stored
            if (controlMode[0] == 10)
            {
                return true;
            }
            else return false;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
