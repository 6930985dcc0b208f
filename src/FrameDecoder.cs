using System;
using Datalogger_SIM;

namespace Datalogger_SIM
{
    public class FrameDecoder
    {
        // Minimum frame length needed to decode all fields
        private const int FrameLength = 101;

        /// <summary>
        /// A null or short buffer yields null; otherwise the result is a new map, and DataMap's
        /// static maps are not touched.
        /// </summary>
        public FullMap Decode(byte[] buffer)
        {

            // The highest index read is 98, so any buffer of at least 101 bytes stays in bounds.
            if (buffer == null || buffer.Length < FrameLength)
                return null;

            FullMap map = new FullMap();
            int offset;

            // --- 1. DIGITAL DATA (Bytes 4 to 67) ---
            // Logic: 64 Bytes containing 512 bits
            // Mapping: Byte 4 (Sensors 0-7) -> Byte 5 (Sensors 8-15), etc.
            for (int i = 0; i < 64; i++)
            {
                // The digital block is read starting at byte 4, and bit 0 of each byte maps to the
                // lowest sensor index.
                byte rawByte = buffer[4 + i];

                for (int bit = 0; bit < 8; bit++)
                {
                    int sensorIndex = (i * 8) + bit;

                    if (sensorIndex < map.DigitalInputs.Length)
                    {
                        // Check if bit is 1
                        bool isActive = ((rawByte >> bit) & 0x01) == 1;
                        map.DigitalInputs[sensorIndex] = new DigitalData { Status = isActive };
                    }
                }
            }

            // --- 2. ANALOG DATA (Starts at Byte 68) ---
            // Logic: 8 Sensors * 2 Bytes (High/Low) = 16 Bytes
            offset = 68;
            for (int i = 0; i < 8; i++)
            {
                int rawOffset = offset + (i * 2);
                // High byte first, so bytes 0x12, 0x34 give 0x1234.
                ushort val = (ushort)((buffer[rawOffset] << 8) | buffer[rawOffset + 1]);
                
                map.AnalogInputs[i] = new AnalogData { Value = val };
            }
            
            

            // --- 3. 5kHz DATA (Starts at Byte 84) ---
            // Logic: Decode 7 items from stream. 8th takes only the high byte at 98.
            offset = 84;
            for (int i = 0; i < 7; i++)
            {
                int rawOffset = offset + (i * 2);
                ushort val = (ushort)((buffer[rawOffset] << 8) | buffer[rawOffset + 1]);
                map.FiveKHZinputs[i] = new FiveKHZdata { Value = val };
            }
            // 8th value from high byte only
            map.FiveKHZinputs[7] = new FiveKHZdata { Value = (ushort)(buffer[98] <<8) };

            return map;
        }
    }
}
