/*
 * Holds simulated sensor state (512 on/off flags, eight analog values and eight 5 kHz values) in
 * two shared static maps and turns a map into a byte frame. GetSendData writes a fixed 6-byte
 * header, then the digital states packed eight to a byte, then each analog and 5 kHz value as two
 * bytes, high byte first, for 6 + 64 + 16 + 16 = 102 bytes.
 */
using System;
using System.Collections.Generic;

public class DigitalData
{

    public bool Status { get; set; }

    public DigitalData() { }
}
public class AnalogData
{

    public ushort Value { get; set; }

    public AnalogData() { }
}
public class FiveKHZdata
{
    public ushort Value { get; set; }
    public FiveKHZdata() { }
}
namespace Datalogger_SIM
{
public class DataMap
{

    public DataMap() { }
        /// <summary>
        /// Static, so every caller of DataMap.ReadMap or DataMap.WriteMap shares the same object
        /// for the life of the process.
        /// </summary>
        public static FullMap ReadMap = new FullMap();
        public static FullMap WriteMap = new FullMap();

       
    
}
public class FullMap
{

    public DigitalData[] DigitalInputs = new DigitalData[512];
    public AnalogData[] AnalogInputs = new AnalogData[8];
    public FiveKHZdata[] FiveKHZinputs = new FiveKHZdata[8];

    /// <summary>
    /// Fills every slot so later code can read Status or Value without null checks.
    /// </summary>
    public FullMap()
    {

        for (int i = 0; i < DigitalInputs.Length; i++)
            DigitalInputs[i] = new DigitalData();

        for (int i = 0; i < AnalogInputs.Length; i++)
            AnalogInputs[i] = new AnalogData();

        for (int i = 0; i < FiveKHZinputs.Length; i++)
            FiveKHZinputs[i] = new FiveKHZdata();
    }


        public byte[] GetSendData()
        {
            List<byte> buffer = new List<byte>();

            // --- HEADER (6 Bytes: Slave, Func, Addr, Addr, Len, Len) ---
            // 0x01 (Slave), 0x06 (Func)
            // 0x00, 0x00 (Addr 0)
            // 0x00, 0x60 (Len 96 Bytes -> 64 Digital + 16 Analog + 16 5kHz)
            buffer.AddRange(new byte[] { 0x01, 0x06, 0x00, 0x00, 0x00, 0x60 });

            // --- 1. DIGITAL DATA (64 Bytes) ---
            // Map 512 boolean items into 64 bytes (bit packing)
            for (int byteIdx = 0; byteIdx < 64; byteIdx++)
            {
                int packedByte = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Sensor n lands in byte n/8 at bit n%8, lowest bit first; sensor 10 sets bit
                    // 2 of byte 1, adding 0x04.
                    int sensorIdx = byteIdx*8 + bit;
                    // Safety check for array bounds
                    if (sensorIdx < DigitalInputs.Length && DigitalInputs[sensorIdx].Status)
                    {
                        packedByte |= (1 << bit);
                    }
                }
                buffer.Add((byte)packedByte);
            }

            // --- 2. ANALOG DATA (16 Bytes) ---
            for (int i = 0; i < 8; i++)
            {
                ushort val= AnalogInputs[i].Value;
                // A value of 0x1234 is sent as 0x12 then 0x34.
                buffer.Add((byte)(val >> 8));   // High Byte
                buffer.Add((byte)(val & 0xFF)); // Low Byte
            }


            

            for (int i = 0; i < 8; i++)
            {
                ushort val = FiveKHZinputs[i].Value;
                buffer.Add((byte)(val >> 8));   // High Byte
                buffer.Add((byte)(val & 0xFF)); // Low Byte
            }

            return buffer.ToArray();
        }
}
}
