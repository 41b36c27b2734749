/*
 * Checks that the machine's IoBus routes ports by their low byte alone, so 0x12BF reaches the
 * video control port just as 0x00BF does. Two zero control bytes point VRAM reads at address 0 for
 * port BE. Port DC combines both joypad-one sources, 0xFE and 0xFD, into 0xFC.
 */
using Core;
using Xunit;

namespace Tests;

public class IoBusTests
{
    [Fact]
    public void PortsRouteByLowByteToVideoSoundAndJoypads()
    {
        var machine = new SmsMachine();
        var io = machine.IoBus;
        machine.VideoProcessor.VRAM[0] = 0x55;

        io.WritePort(0x12BF, 0x2A);
        io.WritePort(0x00BF, 0x83);
        io.WritePort(0x007F, 0x9A);
        io.WritePort(0x007E, 0xBC);
        io.WritePort(0x00BF, 0x00);
        io.WritePort(0x00BF, 0x00);
        io.Joypad1Keyboard = 0xFE;
        io.Joypad1Gamepad = 0xFD;
        io.Joypad2State = 0x7F;

        Assert.Equal(0x2A, machine.VideoProcessor.Registers[3]);
        Assert.Equal(0x0A, machine.AudioProcessor.Registers[1]);
        Assert.Equal(0x0C, machine.AudioProcessor.Registers[3]);
        Assert.Equal(0x55, io.ReadPort(0x00BE));
        Assert.Equal(0xFC, io.ReadPort(0x00DC));
        Assert.Equal(0x7F, io.ReadPort(0x00DD));
        Assert.Equal(0x00, io.ReadPort(0x007E));
        Assert.Equal(0xFF, io.ReadPort(0x003F));
    }
}
