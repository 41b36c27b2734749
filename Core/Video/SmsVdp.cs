using System;
using System.Collections.Generic;
using System.IO;

namespace Core.Video;

public class SmsVdp
{
    /// <summary>
    /// CRAM has 32 palette entries: 0–15 for the background and 16–31 for sprites or for tiles with
    /// the palette bit set.
    /// </summary>
    public byte[] VRAM { get; private set; } = new byte[0x4000];
    public byte[] CRAM { get; private set; } = new byte[0x0020];
    public byte[] Registers { get; private set; } = new byte[0x10];

    public int[] FrameBuffer { get; private set; } = new int[256 * 192];
    /// <summary>
    /// Marks pixels that sprites must not cover: priority background pixels with a non-zero colour,
    /// and the masked left column.
    /// </summary>
    private bool[] _priorityBuffer = new bool[256 * 192];

    private int _latchedHScroll;
    private int _latchedVScroll;

    /// <summary>
    /// Any data port access or status read clears this, so the next control byte is taken as the
    /// first of a pair.
    /// </summary>
    private bool _isSecondControlByte = false;
    /// <summary>
    /// Bits 0–13 hold the address and bits 14–15 the access code; data port accesses increment it.
    /// </summary>
    private ushort _controlWord = 0;
    private byte _readBuffer = 0;

    private int _tStateCounter = 0;
    private int _currentScanline = 0;
    private int _lineCounter = 0;
    private byte _statusRegister = 0;

    public bool InterruptPending => ((_statusRegister & 0x80) != 0 && (Registers[1] & 0x20) != 0) ||
                                    ((_statusRegister & 0x40) != 0 && (Registers[0] & 0x10) != 0);

    public byte ReadDataPort()
    {
        _isSecondControlByte = false;
        // Reads run one byte behind: the buffered byte is returned and the current address is
        // prefetched. After setting address 0x0100 with code 0, the first read returns VRAM[0x100]
        // and buffers VRAM[0x101].
        byte result = _readBuffer;
        _readBuffer = VRAM[_controlWord & 0x3FFF];
        _controlWord++;
        return result;
    }

    public byte ReadControlPort()
    {
        _isSecondControlByte = false;
        byte status = _statusRegister;
        _statusRegister = 0;

        return status;
    }

    public void WriteDataPort(byte value)
    {
        _isSecondControlByte = false;
        _readBuffer = value;
        var address = _controlWord & 0x3FFF;
        var type = (_controlWord >> 14) & 0x03;

        // Code 3 writes palette RAM using only the low five address bits, and any other code
        // writes VRAM. The written byte also replaces the read buffer.
        if (type == 3) CRAM[address & 0x1F] = value;
        else VRAM[address] = value;
        _controlWord++;
    }

    public void WriteControlPort(byte value)
    {
        if (!_isSecondControlByte)
        {
            _controlWord = (ushort)((_controlWord & 0xFF00) | value);
            _isSecondControlByte = true;
        }
        else
        {
            _controlWord = (ushort)((_controlWord & 0x00FF) | (value << 8));
            _isSecondControlByte = false;
            var type = (_controlWord >> 14) & 0x03;

            switch (type)
            {
                case 0:
                    // Code 0 prefetches so the first data read returns the byte at the new
                    // address; codes 1 and 3 only set the address.
                    _readBuffer = VRAM[_controlWord & 0x3FFF];
                    _controlWord++;
                    break;
                case 2:
                    // Code 2 is a register write: the low nibble of the second byte picks the
                    // register and the first byte is the value, e.g. 0x81,0x8A writes 0x81 to
                    // register 10.
                    var regIndex = value & 0x0F;
                    var regData = (byte)(_controlWord & 0xFF);
                    if (regIndex < 16) Registers[regIndex] = regData;
                    break;
            }
        }
    }

    public byte ReadVCounter()
    {
        return (byte)_currentScanline;
    }

    public void Update(int tStates)
    {
        _tStateCounter += tStates;
        
        // At most one line advances per call, and any excess T-states stay in the counter for
        // later calls.
        if (_tStateCounter >= 228)
        {
            _tStateCounter -= 228;

            if (_currentScanline < 192)
            {
                RenderScanline(_currentScanline);
            }

            if (_currentScanline <= 192)
            {
                _lineCounter--;
                if (_lineCounter < 0)
                {
                    _lineCounter = Registers[10];
                    _statusRegister |= 0x40;
                }
            }
            else
            {
                _lineCounter = Registers[10];
            }
            _currentScanline++;
            if (_currentScanline > 261) _currentScanline = 0;

            if (_currentScanline == 192)
            {
                _statusRegister |= 0x80;
            }
        }
    }

    private void RenderScanline(int screenY)
    {
        var nameTableBase = (ushort)((Registers[2] & 0x0E) << 10);
        var scrollX = Registers[8];
        var scrollY = Registers[9];
        var lockVScroll = (Registers[0] & 0x80) != 0;
        var lockHScroll = (Registers[0] & 0x40) != 0;
        var maskFirstColumn = (Registers[0] & 0x20) != 0;
        
        // With the display bit clear, the line is black, and neither the priority buffer nor any
        // sprites are drawn.
        if ((Registers[1] & 0x40) == 0)
        {
            for (var x = 0; x < 256; x++) FrameBuffer[screenY * 256 + x] = unchecked((int)0xFF000000);
            return;
        }

        for (var screenX = 0; screenX < 256; screenX++)
        {
            if (maskFirstColumn && screenX < 8)
            {
                var b = CRAM[16 + ((Registers[7]) & 0x0F)];
                // Each CRAM byte holds two bits per channel: red in bits 0–1, green in bits 2–3,
                // blue in bits 4–5. Scaling 0–3 by 85 gives 0, 85, 170 or 255, so 0x3F becomes
                // 0xFFFFFFFF.
                var r = ((b) & 3) * 85;
                var g = ((b >> 2) & 3) * 85;
                var bl = ((b >> 4) & 3) * 85;

                FrameBuffer[screenY * 256 + screenX] = unchecked((int)0xFF000000 | (r << 16) | (g << 8) | bl);
                _priorityBuffer[screenY * 256 + screenX] = true;
            }
            else
            {
                var vScroll = scrollY;
                // With the lock bits set, columns 192 and up ignore vertical scroll and the top 16
                // lines ignore horizontal scroll.
                if (lockVScroll && screenX >= 192) vScroll = 0;

                var scrolledY = (screenY + vScroll) % 224;
                var tileRow = scrolledY / 8;
                var pixelRow = scrolledY % 8;

                var hScroll = scrollX;
                if (lockHScroll && screenY < 16) hScroll = 0;

                // Scroll shifts the image right and wraps at 256: scroll 8 at screenX 0 gives 248,
                // which is tile column 31.
                var scrolledX = (screenX - hScroll) & 0xFF;
                var tileCol = scrolledX / 8;
                var pixelCol = scrolledX % 8;

                // Each name table row holds 32 two-byte entries (64 bytes). An entry has the tile
                // number in bits 0–8 and the flip, palette and priority flags in bits 9–12.
                var nameTableAddr = (ushort)(nameTableBase + (tileRow * 64) + (tileCol * 2));

                var tileInfo = (ushort)((VRAM[nameTableAddr + 1] << 8) | VRAM[nameTableAddr]);
                var tileIndex = tileInfo & 0x01FF;
                var hFlip = (tileInfo & 0x0200) != 0;
                var vFlip = (tileInfo & 0x0400) != 0;
                var palette = (tileInfo & 0x0800) != 0;
                var priority = (tileInfo & 0x1000) != 0;

                var actualPixelRow = vFlip ? (7 - pixelRow) : pixelRow;
                // A tile is 32 bytes, four bitplane bytes per row. Bit 7 is the leftmost pixel,
                // and horizontal flip reads the bits from the other end.
                ushort tileAddress = (ushort)(tileIndex * 32);

                var plane0 = VRAM[tileAddress + (actualPixelRow * 4) + 0];
                var plane1 = VRAM[tileAddress + (actualPixelRow * 4) + 1];
                var plane2 = VRAM[tileAddress + (actualPixelRow * 4) + 2];
                var plane3 = VRAM[tileAddress + (actualPixelRow * 4) + 3];

                var bitPosition = hFlip ? pixelCol : (7 - pixelCol);
                var colorIndex = (((plane0 >> bitPosition) & 1)) |
                                 (((plane1 >> bitPosition) & 1) << 1) |
                                 (((plane2 >> bitPosition) & 1) << 2) |
                                 (((plane3 >> bitPosition) & 1) << 3);

                var paletteOffset = palette ? 16 : 0;
                var cramValue = CRAM[paletteOffset + colorIndex];

                var r = ((cramValue >> 0) & 3) * 85;
                var g = ((cramValue >> 2) & 3) * 85;
                var b = ((cramValue >> 4) & 3) * 85;

                var finalColor = unchecked((int)(0xFF000000 | (r << 16) | (g << 8) | b));
                FrameBuffer[screenY * 256 + screenX] = finalColor;

                // Colour 0 never takes priority, so sprites still show through transparent tile
                // pixels.
                _priorityBuffer[screenY * 256 + screenX] = priority && colorIndex != 0;
            }
        }

        // Register 5 at 0xFF gives 0x3F00, where 64 Y bytes come first and the X/pattern pairs
        // start at offset 0x80. Register 6 selects pattern base 0 or 0x2000.
        var spriteAttributeBase = (ushort)((Registers[5] & 0x7E) << 7);
        var spritePatternBase = (ushort)((Registers[6] & 0x04) << 11);
        var use8x16Mode = (Registers[1] & 0x02) != 0;
        var shiftedLeft8 = (Registers[0] & 0x08) != 0;
        var spriteHeight = use8x16Mode ? 16 : 8;

        var visibleSpritesIndices = new List<int>();
        for (var i = 0; i < 64; i++)
        {
            var yPos = VRAM[spriteAttributeBase + i];
            // A Y of 0xD0 ends the list. A sprite covers lines from Y+1 down, and only the first
            // eight found on a line are kept.
            if (yPos == 0xD0) break;
            var top = yPos + 1;
            if (screenY >= top && screenY < (top + spriteHeight))
            {
                visibleSpritesIndices.Add(i);
                if (visibleSpritesIndices.Count == 8) break;
            }
        }

        // Sprites are drawn from the last kept to the first, so a lower-numbered sprite overwrites
        // a higher one where they overlap.
        for (var i = visibleSpritesIndices.Count - 1; i >= 0; i--)
        {
            var sIdx = visibleSpritesIndices[i];
            var yPos = VRAM[spriteAttributeBase + sIdx];
            var xPos = VRAM[spriteAttributeBase + 0x80 + (sIdx * 2)];
            var patternIndex = VRAM[spriteAttributeBase + 0x80 + (sIdx * 2) + 1];

            // In 8×16 mode the pattern index is made even, and rows 8–15 run into the next tile:
            // row 10 reads 40 bytes in, which is row 2 of the second tile.
            if (use8x16Mode) patternIndex &= 0xFE;

            var rowInSprite = screenY - (yPos + 1);

            var tileAddr = (ushort)(spritePatternBase + (patternIndex * 32) + (rowInSprite * 4));
            var plane0 = VRAM[tileAddr + 0];
            var plane1 = VRAM[tileAddr + 1];
            var plane2 = VRAM[tileAddr + 2];
            var plane3 = VRAM[tileAddr + 3];

            for (var pixelCol = 0; pixelCol < 8; pixelCol++)
            {
                var screenX = xPos + pixelCol;
                if (shiftedLeft8) screenX -= 8;
                if (screenX < 0 || screenX >= 256) continue;
                // Sprites skip pixels marked in the priority buffer and pixels of colour 0; their
                // colours always come from entries 16–31.
                if (_priorityBuffer[screenY * 256 + screenX]) continue;

                var bitPosition = 7 - pixelCol;
                var colorIndex = ((plane0 >> bitPosition) & 1) |
                                 (((plane1 >> bitPosition) & 1) << 1) |
                                 (((plane2 >> bitPosition) & 1) << 2) |
                                 (((plane3 >> bitPosition) & 1) << 3);

                if (colorIndex == 0) continue;

                var cramValue = CRAM[16 + colorIndex];
                var r = ((cramValue >> 0) & 3) * 85;
                var g = ((cramValue >> 2) & 3) * 85;
                var b = ((cramValue >> 4) & 3) * 85;

                FrameBuffer[screenY * 256 + screenX] = unchecked((int)0xFF000000 | (r << 16) | (g << 8) | b);
            }
        }
    }

    public void SaveState(BinaryWriter bw)
    {
        // LoadState reads these fields back in exactly this order and width.
        bw.Write(VRAM);
        bw.Write(CRAM);
        bw.Write(Registers);

        bw.Write(_isSecondControlByte);
        bw.Write(_controlWord);
        bw.Write(_readBuffer);
        bw.Write(_tStateCounter);
        bw.Write(_currentScanline);
        bw.Write(_lineCounter);
        bw.Write(_statusRegister);
        bw.Write(_latchedHScroll);
        bw.Write(_latchedVScroll);
    }

    public void LoadState(BinaryReader br)
    {
        Array.Copy(br.ReadBytes(VRAM.Length), VRAM, VRAM.Length);
        Array.Copy(br.ReadBytes(CRAM.Length), CRAM, CRAM.Length);
        Array.Copy(br.ReadBytes(Registers.Length), Registers, Registers.Length);

        _isSecondControlByte = br.ReadBoolean();
        _controlWord = br.ReadUInt16();
        _readBuffer = br.ReadByte();
        _tStateCounter = br.ReadInt32();
        _currentScanline = br.ReadInt32();
        _lineCounter = br.ReadInt32();
        _statusRegister = br.ReadByte();
        _latchedHScroll = br.ReadInt32();
        _latchedVScroll = br.ReadInt32();
    }
}
