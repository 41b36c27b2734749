/*
 * Drives the sound unit only through port 7F writes and checks its registers and its output
 * samples. Play applies the writes in order to a fresh unit whose samples go to a SampleList, then
 * runs Update for the given hundredths of a second. RisingEdges counts upward jumps between
 * neighbouring samples.
 */
using System;
using System.Linq;
using Core.Audio;
using Xunit;

namespace Tests;

/// <summary>
/// Sound unit rules: latch and data writes, volume, and the noise channel's shift register.
/// </summary>
public class ApuTests
{
    private static SampleList Play(int seconds100ths, params byte[] writes)
    {
        var apu = new SmsApu();
        var device = new SampleList();
        apu.AudioDevice = device;
        foreach (var value in writes) apu.WritePort7F(value);
        // 3579545 / 100 is 35795 cycles per hundredth, so Play(100) runs about one second.
        apu.Update(3579545 / 100 * seconds100ths);
        return device;
    }

    private static int RisingEdges(SampleList device)
    {
        var edges = 0;
        for (var i = 1; i < device.Samples.Count; i++)
        {
            if (device.Samples[i] - device.Samples[i - 1] > 0.1f) edges++;
        }
        return edges;
    }

    [Fact]
    public void LatchAndDataBytesFillTenBitPeriodsAndFourBitRegisters()
    {
        var apu = new SmsApu();
        // Latch bytes carry the channel in bits 6-5 and the register type in bit 4, so 0x8E, 0xBA
        // and 0xE5 select registers 0, 3 and 6. The data byte 0x0F then adds the upper six bits to
        // register 0, making 0x0FE.
        apu.WritePort7F(0x8E);
        apu.WritePort7F(0x0F);
        apu.WritePort7F(0xBA);
        apu.WritePort7F(0xE5);
        Assert.Equal(0x0FE, apu.Registers[0]);
        Assert.Equal(0x0A, apu.Registers[3]);
        Assert.Equal(0x05, apu.Registers[6]);

        apu.WritePort7F(0x03);
        Assert.Equal(0x03, apu.Registers[6]);
    }

    [Fact]
    public void VolumeScalesTheToneAndFifteenIsSilent()
    {
        var loud = Play(10, 0x8E, 0x0F, 0x90).Samples.Max(Math.Abs);
        var quieter = Play(10, 0x8E, 0x0F, 0x92).Samples.Max(Math.Abs);
        var silent = Play(10, 0x8E, 0x0F, 0x9F).Samples.Max(Math.Abs);

        Assert.InRange(quieter / loud, 0.62, 0.64);
        Assert.Equal(0f, silent);
    }

    [Fact]
    public void PeriodicNoiseRepeatsEverySixteenShiftsAndWhiteNoiseDoesNot()
    {
        // Mode 0 shifts every 256 cycles, so a 16-bit period gives 3579545 / 4096 rises a second.
        var periodic = RisingEdges(Play(100, 0xE0, 0xF0));
        var white = RisingEdges(Play(100, 0xE4, 0xF0));

        Assert.InRange(periodic, 860, 890);
        Assert.True(white > 2 * periodic);
    }
}
