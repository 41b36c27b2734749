/*
 * Wires a CPU, memory bus, I/O bus, video chip and audio chip into one console and runs it one
 * frame at a time. The I/O bus gets the chip instances before the CPU is built. Each step's
 * T-states go to both chips to keep them in time with the CPU.
 */
using System.IO;
using Core.Audio;
using Core.Cpu;
using Core.Io;
using Core.Memory;
using Core.Video;

namespace Core;

public class SmsMachine
{
    /// <summary>
    /// 262 lines of 228 T-states each, matching SmsVdp.Update.
    /// </summary>
    public const int TStatesPerFrame = 59736;
    public Z80 Cpu { get; private set; }
    public SmsMemoryBus MemoryBus { get; private set; }
    public SmsIoBus IoBus { get; private set; }
    public SmsVdp VideoProcessor { get; private set; }
    public SmsApu AudioProcessor { get; private set; }

    public ushort? Breakpoint { get; set; } = null;

    public SmsMachine()
    {
        MemoryBus = new();
        VideoProcessor = new();
        AudioProcessor = new();

        IoBus = new()
        {
            VideoProcessor = VideoProcessor,
            AudioProcessor = AudioProcessor
        };

        Cpu = new Z80(MemoryBus, IoBus);
    }

    public void LoadCartridge(byte[] romData)
    {
        MemoryBus.LoadCartridge(romData);
        Reset();
    }

    public void Reset()
    {
        MemoryBus.CleanRAMData();

        Cpu.Reset();
    }

    public void RunFrame()
    {
        int TotalTStates = 0;

        while (TotalTStates < TStatesPerFrame)
        {
            int tStates = Cpu.Step();
            TotalTStates += tStates;

            VideoProcessor.Update(tStates);

            AudioProcessor.Update(tStates);

            // The interrupt is taken only while IFF1 is set; its T-states count toward the frame
            // and go to both chips like an instruction's.
            if (VideoProcessor.InterruptPending)
            {
                if (Cpu.IFF1)
                {
                    int irqTStates = Cpu.RequestInterrupt();
                    TotalTStates += irqTStates;

                    VideoProcessor.Update(irqTStates);

                    AudioProcessor.Update(irqTStates);
                }
            }

            if (Breakpoint.HasValue)
            {
                // This is checked after the step, so a call starting at the breakpoint runs at
                // least one instruction first.
                if (Cpu.PC == Breakpoint.Value) break;
            }
        }
    }

    public void SaveState(string filePath)
    {
        using FileStream  fs = new(filePath, FileMode.Create);
        using BinaryWriter bw = new(fs);

        // LoadState reads the components back in this same order.
        Cpu.SaveState(bw);
        MemoryBus.SaveState(bw);
        VideoProcessor.SaveState(bw);
        AudioProcessor.SaveState(bw);
    }

    public void LoadState(string filePath)
    {
        // A missing file leaves the machine unchanged.
        if (!File.Exists(filePath)) return;

        using FileStream  fs = new(filePath, FileMode.Open);
        using BinaryReader br = new(fs);

        Cpu.LoadState(br);
        MemoryBus.LoadState(br);
        VideoProcessor.LoadState(br);
        AudioProcessor.LoadState(br);
    }
}
