/*
 * Runs small programs built by TestRom on a fresh SmsMachine. Each test checks what one or a few
 * RunFrame calls leave in work RAM, the frame buffer, the sound device or the processor. Most
 * programs store results from C000 onward and end in a jump to itself, so the rest of the frame
 * changes nothing.
 */
using System.IO;
using Core;
using Xunit;
using static Tests.TestRom;

namespace Tests;

/// <summary>
/// One test per Core job, each driven through SmsMachine as the main window drives it:
/// LoadCartridge, then RunFrame.
/// </summary>
public class MachineTests
{
    [Fact]
    public void CpuRunsTheCartridgeProgram()
    {
        // LD A,12h; LD (C000),A; ADD A,30h; LD (C001),A; JR $
        var machine = TestRom.Machine(0x3E, 0x12, 0x32, 0x00, 0xC0, 0xC6, 0x30, 0x32, 0x01, 0xC0, JrSelf1, JrSelf2);
        machine.RunFrame();
        Assert.Equal(0x12, machine.MemoryBus.Read(0xC000));
        // 0x12 + 0x30 = 0x42, and PC 000A is the address of the final jump, which keeps jumping to
        // itself.
        Assert.Equal(0x42, machine.MemoryBus.Read(0xC001));
        Assert.Equal(0x000A, machine.Cpu.PC);
    }

    [Fact]
    public void VideoRendersBackgroundAndSpritesIntoTheFrameBuffer()
    {
        var machine = TestRom.Machine(TestRom.Join(
            TestRom.VdpWrite(0x8140), TestRom.VdpWrite(0x82FF), TestRom.VdpWrite(0x85FF), TestRom.VdpWrite(0x86FB),
            TestRom.VdpWrite(0xC001, 0x03), TestRom.VdpWrite(0xC012, 0x3F),
            TestRom.VdpWrite(0x4020, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0,
                0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0),
            TestRom.VdpWrite(0x4040, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0,
                0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0, 0, 0xFF, 0, 0),
            TestRom.VdpWrite(0x7800, 0x01, 0x00),
            TestRom.VdpWrite(0x7F00, 49, 0xD0), TestRom.VdpWrite(0x7F80, 100, 0x02),
            new byte[] { JrSelf1, JrSelf2 }));
        // The first frame renders its top lines while the program is still writing.
        machine.RunFrame();
        machine.RunFrame();

        var frame = machine.VideoProcessor.FrameBuffer;
        // The tile covers columns 0-7 of the top rows, so pixel (7,7) is red and (8,7) is
        // background black.
        Assert.Equal(unchecked((int)0xFFFF0000), frame[7 * 256 + 7]);
        Assert.Equal(unchecked((int)0xFF000000), frame[7 * 256 + 8]);
        Assert.Equal(unchecked((int)0xFFFFFFFF), frame[50 * 256 + 100]);
        Assert.Equal(unchecked((int)0xFFFFFFFF), frame[57 * 256 + 107]);
        Assert.Equal(unchecked((int)0xFF000000), frame[58 * 256 + 100]);
    }

    [Fact]
    public void FrameInterruptRunsTheHandlerAt38()
    {
        var code = TestRom.Image(TestRom.Join(
            new byte[] { 0xED, 0x56 },
            TestRom.VdpWrite(0x8160),
            new byte[] { 0xFB, 0x76, 0x18, 0xFD }));
        // IN A,(BF); LD HL,C000; INC (HL); EI; RET
        new byte[] { 0xDB, 0xBF, 0x21, 0x00, 0xC0, 0x34, 0xFB, 0xC9 }.CopyTo(code, 0x38);
        var machine = new SmsMachine();
        machine.LoadCartridge(code);

        // Each frame raises one interrupt, so two frames run the handler twice and leave 2 at
        // C000. Reading port BF in the handler clears the pending interrupt, so it does not repeat
        // after EI.
        machine.RunFrame();
        machine.RunFrame();

        Assert.Equal(2, machine.MemoryBus.Read(0xC000));
    }

    [Fact]
    public void SoundUnitSendsATonesSamplesToTheAudioDevice()
    {
        // Tone 0 period 0FEh at full volume: 3579545 / (32 * 254) is about 440 Hz.
        var machine = TestRom.Machine(0x3E, 0x8E, 0xD3, 0x7F, 0x3E, 0x0F, 0xD3, 0x7F, 0x3E, 0x90, 0xD3, 0x7F, JrSelf1, JrSelf2);
        var device = new SampleList();
        machine.AudioProcessor.AudioDevice = device;

        for (var i = 0; i < 30; i++) machine.RunFrame();

        // At 44100 samples a second, 3579545 / 44100 is about 81.2 cycles per sample, so 30 frames
        // give between 30 * TStatesPerFrame / 82 and / 81 samples.
        var seconds = device.Samples.Count / 44100.0;
        Assert.InRange(device.Samples.Count, 30 * SmsMachine.TStatesPerFrame / 82, 30 * SmsMachine.TStatesPerFrame / 81);
        var signChanges = 0;
        for (var i = 1; i < device.Samples.Count; i++)
        {
            if ((device.Samples[i - 1] < 0) != (device.Samples[i] < 0)) signChanges++;
        }
        // Two sign changes make one cycle of the square wave, so changes / 2 / seconds is the
        // pitch, about 440 Hz.
        Assert.InRange(signChanges / 2 / seconds, 430, 450);
    }

    [Fact]
    public void JoypadBitsAreReadThroughPortDC()
    {
        // IN A,(DC); LD (C000),A; JR $
        var machine = TestRom.Machine(0xDB, 0xDC, 0x32, 0x00, 0xC0, JrSelf1, JrSelf2);
        machine.IoBus.Joypad1Keyboard = 0xEF;
        machine.RunFrame();
        Assert.Equal(0xEF, machine.MemoryBus.Read(0xC000));
    }

    [Fact]
    public void MapperSwitchesBanksAndPagesCartridgeRam()
    {
        var rom = TestRom.Image(
            0x3E, 0x03, 0x32, 0xFF, 0xFF,   // bank 3 into slot 2
            0x3A, 0x00, 0x80, 0x32, 0x00, 0xC0,
            0x3E, 0x08, 0x32, 0xFC, 0xFF,   // cartridge RAM over slot 2
            0x3E, 0x77, 0x32, 0x00, 0x80,
            0x3A, 0x00, 0x80, 0x32, 0x01, 0xC0,
            0xAF, 0x32, 0xFC, 0xFF,         // back to bank 3
            0x3A, 0x00, 0x80, 0x32, 0x02, 0xC0,
            JrSelf1, JrSelf2);
        // Bank 3 starts at 3 * 0x4000 = 0xC000 in the image, so this byte is what slot 2 shows
        // while bank 3 is selected.
        rom[0xC000] = 0x5A;
        var machine = new SmsMachine();
        machine.LoadCartridge(rom);

        machine.RunFrame();

        Assert.Equal(0x5A, machine.MemoryBus.Read(0xC000));
        // 0x77 comes from cartridge RAM, and reading 0x5A again after FFFC is cleared shows bank 3
        // came back.
        Assert.Equal(0x77, machine.MemoryBus.Read(0xC001));
        Assert.Equal(0x5A, machine.MemoryBus.Read(0xC002));
        Assert.True(machine.MemoryBus.SramUsed);
    }

    [Fact]
    public void SaveStateAndLoadStateRoundTrip()
    {
        var machine = TestRom.Machine(0x3E, 0x8E, 0xD3, 0x7F, 0x21, 0x00, 0xC0, 0x34, 0x18, 0xFD);
        machine.RunFrame();
        // GetTempFileName creates both files empty. The byte-identical second save shows that
        // LoadState restored everything SaveState writes.
        var first = Path.GetTempFileName();
        var second = Path.GetTempFileName();
        machine.SaveState(first);
        var counter = machine.MemoryBus.Read(0xC000);

        machine.RunFrame();
        machine.LoadState(first);
        machine.SaveState(second);

        Assert.Equal(counter, machine.MemoryBus.Read(0xC000));
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(second));
    }

    [Fact]
    public void BatteryRamIsKeptAcrossRuns()
    {
        // Enable cartridge RAM, increment the counter at 8000 and copy it to C000.
        var rom = TestRom.Image(0x3E, 0x08, 0x32, 0xFC, 0xFF, 0x21, 0x00, 0x80, 0x34, 0x7E, 0x32, 0x00, 0xC0, JrSelf1, JrSelf2);
        // The random name has no file yet, so the first LoadSaveData starts without saved data.
        var savePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sav");

        var first = new SmsMachine();
        first.LoadCartridge(rom);
        first.MemoryBus.LoadSaveData(savePath);
        first.RunFrame();
        first.MemoryBus.SaveSaveData(savePath);

        var second = new SmsMachine();
        second.LoadCartridge(rom);
        second.MemoryBus.LoadSaveData(savePath);
        second.RunFrame();

        // The first run's counter reads 0x00 after one increment and is saved; the second run
        // loads it and reaches 0x01.
        Assert.Equal(0x00, first.MemoryBus.Read(0xC000));
        Assert.Equal(0x01, second.MemoryBus.Read(0xC000));
    }

    [Fact]
    public void BreakpointStopsRunFrame()
    {
        var machine = TestRom.Machine(0x00, 0x00, 0x00, JrSelf1, JrSelf2);
        machine.Breakpoint = 0x0002;
        machine.RunFrame();
        Assert.Equal(0x0002, machine.Cpu.PC);
        // Two 4-T-state NOPs run before PC reaches 0002, where RunFrame ends early, giving 8
        // T-states.
        Assert.Equal(8, machine.Cpu.TotalTStates);
    }
}
