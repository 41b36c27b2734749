/*
 * Maps the 64 KiB CPU address space onto 16 KiB ROM banks, optional cartridge RAM and 8 KiB of
 * work RAM, with the mapper registers written through the top four addresses. LoadCartridge resets
 * the banks and work RAM but keeps cartridge RAM. LoadSaveData fills cartridge RAM from a file,
 * and SaveSaveData writes it back once anything has been stored to it.
 */
using System;
using System.IO;
using Core.Interfaces;

namespace Core.Memory;

public class SmsMemoryBus : IMemory
{
    private readonly byte[] _workRam = new byte[0x2000];
    private byte[] _cartridgeRom = [];
    private int _romBank0 = 0;
    private int _romBank1 = 1;
    private int _romBank2 = 2;

    private byte[] _cartridgeRam = new byte[0x8000];
    private byte _mapperControl = 0;

    private bool _isCartridgeLoaded = false;

    public bool SramUsed { get; private set; } = false;

    public void LoadCartridge(byte[] romData)
    {
        _cartridgeRom = romData;
        _isCartridgeLoaded = true;

        _romBank0 = 0;
        _romBank1 = 1;
        _romBank2 = 2;
        CleanRAMData();
    }

    public byte Read(ushort address)
    {
        if (address < 0x4000)
        {
            // The first 0x400 bytes always read bank 0, whatever the slot 0 register holds.
            if (address < 0x0400) return ReadFromCartridge(0, address);
            return ReadFromCartridge(_romBank0, address);
        }

        if (address < 0x8000) return ReadFromCartridge(_romBank1, address & 0x3FFF);
        if (address < 0xC000)
        {
            if ((_mapperControl & 0x08) != 0)
            {
                // Control bit 0x08 maps cartridge RAM over slot 2 and bit 0x04 picks its page:
                // page 1 at 0x9234 reads index 0x4000 + 0x1234 = 0x5234.
                var sramPage = (_mapperControl & 0x04) != 0 ? 1 : 0;
                var sramIndex = sramPage * 0x4000 + (address & 0x1FFF);
                return _cartridgeRam[sramIndex];
            }
            else return ReadFromCartridge(_romBank2, address & 0x3FFF);
        }

        return _workRam[address & 0x1FFF];
    }

    public void Write(ushort address, byte value)
    {
        if (address < 0xC000)
        {
            if (address >= 0x8000 && (_mapperControl & 0x08) != 0)
            {
                SramUsed = true;
                var sramPage = (_mapperControl & 0x04) != 0 ? 1 : 0;
                var sramIndex = sramPage * 0x4000 + (address & 0x1FFF);
                _cartridgeRam[sramIndex] = value;
            }
            // ROM writes, and slot 2 writes while cartridge RAM is off, are dropped.
            return;
        }

        // Work RAM repeats every 0x2000 bytes, and mapper writes land in RAM too, so reads of
        // 0xFFFC–0xFFFF return the values last written.
        _workRam[address & 0x1FFF] = value;

        if (address == 0xFFFC)
        {
            _mapperControl = value;
        }
        else if (address == 0xFFFD) _romBank0 = value;
        else if (address == 0xFFFE) _romBank1 = value;
        else if (address == 0xFFFF) _romBank2 = value;
    }

    private byte ReadFromCartridge(int bankIndex, int offset)
    {
        if (!_isCartridgeLoaded) return 0xFF;
        // Banks wrap modulo the ROM size: with 0x20000 bytes, bank 9 gives 0x24000, which becomes
        // 0x4000.
        int absoluteAddress = (bankIndex * 0x4000) + offset;

        if (absoluteAddress >= _cartridgeRom.Length)
            absoluteAddress %= _cartridgeRom.Length;

            return _cartridgeRom[absoluteAddress];
    }

    public void LoadSaveData(string filePath)
    {
        if (File.Exists(filePath))
        {
            var bytes = File.ReadAllBytes(filePath);
            // A shorter file leaves the rest of cartridge RAM unchanged; a missing file fills it
            // all with 0xFF.
            Array.Copy(bytes, _cartridgeRam, Math.Min(bytes.Length, _cartridgeRam.Length));
            SramUsed = true;
        }
        else
        {
            for (var i = 0; i < _cartridgeRam.Length; i++) _cartridgeRam[i] = 0xFF;
            SramUsed = false;
        }
    }

    public void SaveSaveData(string filePath)
    {
        if (SramUsed)
        {
            File.WriteAllBytes(filePath, _cartridgeRam);
        }
    }

    public void SaveState(BinaryWriter bw)
    {
        // Arrays are written raw without lengths, so LoadState must read the same sizes in this
        // same order.
        bw.Write(_workRam);
        bw.Write(_cartridgeRam);

        bw.Write(SramUsed);

        bw.Write(_mapperControl);
        bw.Write(_romBank0);
        bw.Write(_romBank1);
        bw.Write(_romBank2);
    }

    public void LoadState(BinaryReader br)
    {
        Array.Copy(br.ReadBytes(_workRam.Length), _workRam, _workRam.Length);
        Array.Copy(br.ReadBytes(_cartridgeRam.Length), _cartridgeRam, _cartridgeRam.Length);

        SramUsed = br.ReadBoolean();

        _mapperControl = br.ReadByte();
        _romBank0 = br.ReadInt32();
        _romBank1 = br.ReadInt32();
        _romBank2 = br.ReadInt32();
    }

    #region Cleaners
    public void CleanRAMData()
    {
        Array.Clear(_workRam, 0, _workRam.Length);
        _mapperControl = 0;
    }
    #endregion
}
