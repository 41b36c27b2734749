/*
 * Checks the memory bus through Read and Write alone: ROM bank slots, the fixed first 1 KB, two
 * cartridge RAM pages, the work RAM mirror and the battery file. Every test starts from LoadedBus,
 * so a read at a marked offset shows which bank a slot holds.
 */
using System.IO;
using Core.Memory;
using Xunit;

namespace Tests;

/// <summary>
/// Mapper banks, the fixed first 1 KB, cartridge RAM pages, the work RAM mirror, bank wrap and
/// the battery save rules.
/// </summary>
public class MemoryBusTests
{
    /// <summary>
    /// Four banks whose bytes at offsets 0 and 0x400 hold the bank number.
    /// </summary>
    private static SmsMemoryBus LoadedBus()
    {
        var rom = new byte[0x10000];
        for (var bank = 0; bank < 4; bank++)
        {
            rom[bank * 0x4000] = (byte)bank;
            // Marking offset 0x400 as well as 0 lets a test tell the fixed first 1 KB apart from
            // the rest of the bank in slot 0.
            rom[bank * 0x4000 + 0x400] = (byte)bank;
        }
        var bus = new SmsMemoryBus();
        bus.LoadCartridge(rom);
        return bus;
    }

    [Fact]
    public void MapperRegistersSelectBanksAndWrapPastTheImage()
    {
        var bus = LoadedBus();
        Assert.Equal(2, bus.Read(0x8000));

        bus.Write(0xFFFD, 3);
        bus.Write(0xFFFE, 2);
        bus.Write(0xFFFF, 5);

        // Register FFFD maps bank 3 into slot 0, yet 0x0000 still reads bank 0 while 0x0400 reads
        // 3.
        Assert.Equal(0, bus.Read(0x0000));
        Assert.Equal(3, bus.Read(0x0400));
        Assert.Equal(2, bus.Read(0x4000));
        // Bank 5 of a four-bank image wraps to bank 1. The mapper write itself also lands in work
        // RAM, so 0xFFFF reads back 5.
        Assert.Equal(1, bus.Read(0x8000));
        Assert.Equal(5, bus.Read(0xFFFF));
    }

    [Fact]
    public void CartridgeRamHasTwoPagesAndRomIgnoresWrites()
    {
        var bus = LoadedBus();
        bus.Write(0x8000, 0x99);
        Assert.Equal(2, bus.Read(0x8000));
        Assert.False(bus.SramUsed);

        // 0x08 maps cartridge RAM into slot 2, and 0x0C, with bit 2 set, maps its second page.
        bus.Write(0xFFFC, 0x08);
        bus.Write(0x8000, 0xAA);
        bus.Write(0xFFFC, 0x0C);
        bus.Write(0x8000, 0xBB);

        Assert.Equal(0xBB, bus.Read(0x8000));
        bus.Write(0xFFFC, 0x08);
        Assert.Equal(0xAA, bus.Read(0x8000));
        Assert.True(bus.SramUsed);
    }

    [Fact]
    public void WorkRamIsMirroredAbove0xE000()
    {
        var bus = LoadedBus();
        bus.Write(0xC123, 0x42);
        Assert.Equal(0x42, bus.Read(0xE123));
        bus.Write(0xFFFC, 0x08);
        Assert.Equal(0x08, bus.Read(0xDFFC));
    }

    [Fact]
    public void BatteryRamIsWrittenOnlyWhenUsedAndMissingFileGivesFF()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sav");
        var bus = LoadedBus();
        bus.LoadSaveData(path);
        bus.Write(0xFFFC, 0x08);
        Assert.Equal(0xFF, bus.Read(0x8000));

        bus.SaveSaveData(path);
        Assert.False(File.Exists(path));

        bus.Write(0x8001, 0x12);
        bus.SaveSaveData(path);
        // Two 16 KB pages make the 0x8000-byte file.
        Assert.Equal(0x8000, new FileInfo(path).Length);
    }
}
