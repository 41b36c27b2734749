/*
 * Drives the video unit directly through its ports and its public Registers, VRAM and CRAM arrays,
 * then checks FrameBuffer pixels as ARGB ints, 256 per line. Prepared builds a shared scene, so
 * each drawing test only adds name table entries or sprites. RenderLines advances one line per
 * Update(228) call, as the V counter reading 192 after 192 lines shows.
 */
using Core.Video;
using Xunit;

namespace Tests;

/// <summary>
/// Video unit rules: ports, read buffer, registers, background and sprite drawing, display off,
/// the masked column, and the status flags that raise interrupts.
/// </summary>
public class VdpTests
{
    private const int Black = unchecked((int)0xFF000000);
    private const int Red = unchecked((int)0xFFFF0000);
    private const int Green = unchecked((int)0xFF00FF00);
    private const int Blue = unchecked((int)0xFF0000FF);

    /// <summary>
    /// Display on, name table at 3800, sprite table at 3F00 ended after sprite 0, sprite patterns
    /// at 0; color 1 is red in the first palette and green in the second, color 2 is blue in the
    /// second. Tile 1 has only its top-left pixel in color 1; tile 2 is all color 2. A sprite at
    /// Y = 0 starts on line 1.
    /// </summary>
    private static SmsVdp Prepared()
    {
        var vdp = new SmsVdp();
        vdp.Registers[1] = 0x40;
        vdp.Registers[2] = 0xFF;
        vdp.Registers[5] = 0xFF;
        // Colors hold two bits per channel: red in bits 0-1, green in 2-3 and blue in 4-5, so 0x03
        // is red. Index 17 is color 1 of the second palette.
        vdp.CRAM[1] = 0x03;
        vdp.CRAM[17] = 0x0C;
        vdp.CRAM[18] = 0x30;
        // A tile takes 32 bytes, four bitplane bytes per row, so 0x20 is row 0, plane 0 of tile 1,
        // and bit 7 is its leftmost pixel.
        vdp.VRAM[0x20] = 0x80;
        for (var row = 0; row < 8; row++) vdp.VRAM[0x40 + row * 4 + 1] = 0xFF;
        vdp.VRAM[0x3F01] = 0xD0;
        return vdp;
    }

    private static void RenderLines(SmsVdp vdp, int lines)
    {
        for (var i = 0; i < lines; i++) vdp.Update(228);
    }

    private static void PlaceSprite(SmsVdp vdp, int index, int y, int x, int pattern)
    {
        vdp.VRAM[0x3F00 + index] = (byte)y;
        vdp.VRAM[0x3F80 + index * 2] = (byte)x;
        vdp.VRAM[0x3F81 + index * 2] = (byte)pattern;
    }

    [Fact]
    public void ControlAndDataPortsWriteVramCramAndRegisters()
    {
        var vdp = new SmsVdp();
        vdp.WriteControlPort(0x10);
        // The low byte comes first. Top bits 01 in the high byte select a VRAM write at 0x0010,
        // and each data write advances the address.
        vdp.WriteControlPort(0x40);
        vdp.WriteDataPort(0x11);
        vdp.WriteDataPort(0x22);
        vdp.WriteControlPort(0x21);
        // Top bits 11 select CRAM; the assert shows address 0x21 landing on entry 1.
        vdp.WriteControlPort(0xC0);
        vdp.WriteDataPort(0x3F);
        vdp.WriteControlPort(0x2A);
        vdp.WriteControlPort(0x83);

        Assert.Equal(0x11, vdp.VRAM[0x10]);
        Assert.Equal(0x22, vdp.VRAM[0x11]);
        Assert.Equal(0x3F, vdp.CRAM[0x01]);
        Assert.Equal(0x2A, vdp.Registers[3]);
    }

    [Fact]
    public void ReadsComeFromThePrefetchBuffer()
    {
        var vdp = new SmsVdp();
        vdp.VRAM[5] = 0x11;
        vdp.VRAM[6] = 0x22;
        vdp.WriteControlPort(0x05);
        vdp.WriteControlPort(0x00);
        Assert.Equal(0x11, vdp.ReadDataPort());
        Assert.Equal(0x22, vdp.ReadDataPort());
    }

    [Fact]
    public void BackgroundTilesFlipAndPickPalette()
    {
        var vdp = Prepared();
        // Entries are two bytes, tile then flags. 0x02 flips horizontally, putting the top-left
        // pixel at 15; 0x04 flips vertically, moving it to row 7; 0x08 takes the second palette,
        // turning red to green.
        vdp.VRAM[0x3800] = 1;
        vdp.VRAM[0x3802] = 1;
        vdp.VRAM[0x3803] = 0x02;
        vdp.VRAM[0x3804] = 1;
        vdp.VRAM[0x3805] = 0x04;
        vdp.VRAM[0x3806] = 1;
        vdp.VRAM[0x3807] = 0x08;
        RenderLines(vdp, 8);

        var frame = vdp.FrameBuffer;
        Assert.Equal(Red, frame[0]);
        Assert.Equal(Black, frame[1]);
        Assert.Equal(Red, frame[15]);
        Assert.Equal(Black, frame[16]);
        Assert.Equal(Red, frame[7 * 256 + 16]);
        Assert.Equal(Green, frame[24]);
    }

    [Fact]
    public void BackgroundPriorityCoversSpritesOnlyWhereItsColorIsNotZero()
    {
        var vdp = Prepared();
        vdp.VRAM[0x24] = 0x80;
        vdp.VRAM[0x3800] = 1;
        vdp.VRAM[0x3801] = 0x10;
        PlaceSprite(vdp, 0, 0, 0, 2);
        RenderLines(vdp, 2);

        Assert.Equal(Red, vdp.FrameBuffer[256]);
        Assert.Equal(Blue, vdp.FrameBuffer[257]);
    }

    [Fact]
    public void SpritesStopAtEightPerLineAndAtD0()
    {
        var vdp = Prepared();
        for (var i = 0; i < 9; i++) PlaceSprite(vdp, i, 9, i * 16, 2);
        vdp.VRAM[0x3F09] = 0xD0;
        PlaceSprite(vdp, 10, 19, 0, 2);
        RenderLines(vdp, 30);

        Assert.Equal(Blue, vdp.FrameBuffer[10 * 256 + 7 * 16]);
        Assert.Equal(Black, vdp.FrameBuffer[10 * 256 + 8 * 16]);
        Assert.Equal(Black, vdp.FrameBuffer[20 * 256]);
    }

    [Fact]
    public void TallSpritesUseAnEvenPatternPairAndShiftMovesThemLeft()
    {
        var vdp = Prepared();
        vdp.Registers[0] = 0x08;
        vdp.Registers[1] = 0x42;
        vdp.VRAM[0x60] = 0xFF;
        PlaceSprite(vdp, 0, 0, 8, 3);
        RenderLines(vdp, 10);

        Assert.Equal(Blue, vdp.FrameBuffer[256]);
        Assert.Equal(Green, vdp.FrameBuffer[9 * 256]);
        Assert.Equal(Black, vdp.FrameBuffer[256 + 8]);
    }

    [Fact]
    public void DisplayOffIsBlackAndMaskedColumnShowsTheBackdrop()
    {
        var vdp = Prepared();
        // Register 0 bit 5 paints columns 0-7 with the backdrop, which register 7 sets to color 1
        // of the second palette, over the sprite at X 4.
        vdp.Registers[0] = 0x20;
        vdp.Registers[7] = 0x01;
        PlaceSprite(vdp, 0, 0, 4, 2);
        RenderLines(vdp, 2);
        Assert.Equal(Green, vdp.FrameBuffer[256 + 7]);
        Assert.Equal(Blue, vdp.FrameBuffer[256 + 8]);

        vdp.Registers[1] = 0x00;
        RenderLines(vdp, 1);
        Assert.Equal(Black, vdp.FrameBuffer[2 * 256 + 8]);
    }

    [Fact]
    public void StatusFlagsRaiseInterruptsOnlyWhenEnabled()
    {
        var vdp = new SmsVdp();
        vdp.Registers[10] = 0xFF;
        RenderLines(vdp, 191);
        Assert.Equal(0, vdp.ReadControlPort() & 0x80);
        RenderLines(vdp, 1);
        Assert.Equal(192, vdp.ReadVCounter());
        Assert.False(vdp.InterruptPending);
        vdp.Registers[1] = 0x20;
        Assert.True(vdp.InterruptPending);
        Assert.Equal(0x80, vdp.ReadControlPort());
        Assert.False(vdp.InterruptPending);

        // Register 10 = 2 raises the line flag on every third line.
        var lines = new SmsVdp();
        lines.Registers[0] = 0x10;
        lines.Registers[10] = 2;
        RenderLines(lines, 1);
        lines.ReadControlPort();
        RenderLines(lines, 2);
        Assert.False(lines.InterruptPending);
        RenderLines(lines, 1);
        Assert.True(lines.InterruptPending);
        Assert.Equal(0x40, lines.ReadControlPort());
    }
}
