/*
 * Routes CPU port accesses, using only the port's low byte, to the video chip's counter, data and
 * control ports, the two joypad bytes and the audio chip. Unmapped reads return 0xFF and unmapped
 * writes are dropped.
 */
using Core.Audio;
using Core.Interfaces;
using Core.Video;

namespace Core.Io;

public class SmsIoBus : IIoBus
{
    /// <summary>
    /// Port 0xDC ANDs the keyboard and gamepad bytes, so a 0 bit from either one reads as 0.
    /// </summary>
    public byte Joypad1Keyboard = 0xFF;
    public byte Joypad1Gamepad = 0xFF;
    public byte Joypad2State = 0xFF;

    public SmsVdp VideoProcessor { get; set; }
    public SmsApu AudioProcessor { get; set; }

    public byte ReadPort(ushort port)
    {
        var actualPort = (byte)(port & 0xFF);
        if (actualPort == 0x7E) return VideoProcessor.ReadVCounter();
        else if (actualPort >= 0x80 && actualPort <= 0xBF)
        {
            // Across 0x80–0xBF, even ports reach the data port and odd ports reach the control
            // port.
            if ((actualPort & 0x01) == 0) return VideoProcessor.ReadDataPort();
            else return VideoProcessor.ReadControlPort();
        }
        else if (actualPort == 0xDC) return (byte)(Joypad1Keyboard & Joypad1Gamepad);
        else if (actualPort == 0xDD) return Joypad2State;
        else return 0xFF;
    }

    public void WritePort(ushort port, byte value)
    {
        var actualPort = (byte)(port & 0xFF);
        if (actualPort == 0x7E || actualPort == 0x7F)
        {
            AudioProcessor.WritePort7F(value);
            return;
        }
        else if (actualPort >= 0x80 && actualPort <= 0xBF)
        {
            if ((actualPort & 0x01) == 0) VideoProcessor.WriteDataPort(value);
            else VideoProcessor.WriteControlPort(value);
            return;
        }
    }
}
