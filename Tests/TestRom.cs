using System.Collections.Generic;
using Core;
using Core.Interfaces;
using Xunit;

// The window tests share one UI thread's state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Builds cartridges inside the tests: Z80 bytes at address 0 of a 64 KB image (four banks), so
/// each program stands next to what it asserts.
/// </summary>
internal static class TestRom
{
    /// <summary>
    /// JR $: the loop a test program ends in, so the rest of the frame changes nothing.
    /// </summary>
    public const byte JrSelf1 = 0x18, JrSelf2 = 0xFE;

    public static byte[] Image(params byte[] code)
    {
        var rom = new byte[0x10000];
        code.CopyTo(rom, 0);
        return rom;
    }

    public static SmsMachine Machine(params byte[] code)
    {
        var machine = new SmsMachine();
        machine.LoadCartridge(Image(code));
        return machine;
    }

    /// <summary>
    /// Executes the given number of instructions, without video or sound.
    /// </summary>
    public static SmsMachine Run(int steps, params byte[] code)
    {
        var machine = Machine(code);
        for (var i = 0; i < steps; i++) machine.Cpu.Step();
        return machine;
    }

    /// <summary>
    /// Z80 code that sends a control word to port BF, then each data byte to port BE.
    /// </summary>
    public static byte[] VdpWrite(ushort control, params byte[] data)
    {
        var code = new List<byte> { 0x3E, (byte)control, 0xD3, 0xBF, 0x3E, (byte)(control >> 8), 0xD3, 0xBF };
        foreach (var value in data) code.AddRange(new byte[] { 0x3E, value, 0xD3, 0xBE });
        return code.ToArray();
    }

    public static byte[] Join(params byte[][] parts)
    {
        var code = new List<byte>();
        foreach (var part in parts) code.AddRange(part);
        return code.ToArray();
    }
}

/// <summary>
/// An audio device of the tests' own that keeps every sample it is given.
/// </summary>
internal sealed class SampleList : IAudioDevice
{
    public readonly List<float> Samples = new();

    public void AddSample(float sample)
    {
        Samples.Add(sample);
    }
}
