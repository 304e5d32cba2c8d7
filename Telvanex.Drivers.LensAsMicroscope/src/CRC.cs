/*
 * Computes the CRC-16 used on the serial link: reflected polynomial 0xA001, start value 0 and no
 * final XOR, using a 256-entry table filled once by the static constructor. AddCrc appends the two
 * checksum bytes to a frame, and CheckCrc recomputes them over everything except the last two
 * bytes.
 */
using System;

namespace Telvanex.Drivers
{
	internal static class CRC
	{
		public static CRC16IBM IBM16 { get; } = new CRC16IBM();

		internal class CRC16IBM
		{
			private static readonly ushort[] table;
			private const ushort POLYNOMIAL = 0xA001;

			static CRC16IBM()
			{
				table = new ushort[256];
				Init();
			}

			public byte[] AddCrc(byte[] data)
			{
				byte[] checksum = ComputeChecksumBytes(data);
				byte[] combined = new byte[data.Length + 2];

				Array.Copy(data, combined, data.Length);
				combined[data.Length] = checksum[0];
				combined[data.Length + 1] = checksum[1];

				return combined;
			}

			public bool CheckCrc(byte[] data, out byte[] dataWithoutCrc)
			{
				dataWithoutCrc = new byte[data.Length - 2];
				Array.Copy(data, dataWithoutCrc, data.Length - 2);

				byte[] checksum = ComputeChecksumBytes(dataWithoutCrc);

				return data[data.Length - 2] == checksum[0] && data[data.Length - 1] == checksum[1];
			}

			public byte[] ComputeChecksumBytes(byte[] bytes)
			{
				// The byte order follows BitConverter, so on little-endian hosts the low byte
				// comes first, and CheckCrc compares in the same order.
				return BitConverter.GetBytes(ComputeChecksum(bytes));
			}

			/// <summary>
			/// Each step XORs the low byte of crc with the input byte to pick a table entry, then
			/// shifts crc right by 8 and XORs that entry in. Example: the single byte 0x01 gives
			/// index 1, so the result is table[1] = 0xC0C1.
			/// </summary>
			private static ushort ComputeChecksum(byte[] bytes)
			{
				ushort crc = 0;
				for (int i = 0; i < bytes.Length; ++i)
				{
					byte index = (byte)(crc ^ bytes[i]);
					crc = (ushort)((crc >> 8) ^ table[index]);
				}
				return crc;
			}

			private static void Init()
			{
				for (ushort i = 0; i < table.Length; ++i)
				{
					ushort value = 0;
					ushort temp = i;
					for (byte j = 0; j < 8; ++j)
					{
						if (((value ^ temp) & 0x0001) != 0)
						{
							value = (ushort)((value >> 1) ^ POLYNOMIAL);
						}
						else
						{
							value >>= 1;
						}
						temp >>= 1;
					}
					table[i] = value;
				}
			}
		}
	}
}
