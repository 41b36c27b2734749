using System;
using Xunit;

namespace Tests;

/// <summary>
/// Processor rules: flags, the CB, DD, FD, ED and DDCB/FDCB prefixes, block instructions, stack
/// and calls, and interrupts.
/// </summary>
public class Z80Tests
{
    [Theory]
    [InlineData(new byte[] { 0x3E, 0x7F, 0xC6, 0x01 }, 2, 0x80, 0x94)]                 // ADD: S H P/V
    [InlineData(new byte[] { 0x3E, 0x10, 0xD6, 0x20 }, 2, 0xF0, 0xA3)]                 // SUB: borrow
    [InlineData(new byte[] { 0x3E, 0x05, 0xFE, 0x05 }, 2, 0x05, 0x42)]                 // CP keeps A
    [InlineData(new byte[] { 0x37, 0x3E, 0xFF, 0x3C }, 3, 0x00, 0x51)]                 // INC keeps C
    [InlineData(new byte[] { 0x3E, 0x0F, 0xE6, 0xF0 }, 2, 0x00, 0x54)]                 // AND sets H
    [InlineData(new byte[] { 0x37, 0x3E, 0x20, 0xDE, 0x10 }, 3, 0x0F, 0x1A)]           // SBC borrows C
    [InlineData(new byte[] { 0x3E, 0x15, 0xC6, 0x27, 0x27 }, 3, 0x42, 0x14)]           // DAA
    [InlineData(new byte[] { 0x06, 0x81, 0xCB, 0x00, 0x78 }, 3, 0x03, 0x05)]           // CB RLC B
    [InlineData(new byte[] { 0x3E, 0x01, 0xCB, 0x3F }, 2, 0x00, 0x45)]                 // CB SRL A
    [InlineData(new byte[] { 0x21, 0x00, 0xC0, 0xCB, 0x7E }, 2, 0x00, 0x54)]           // CB BIT 7,(HL)
    [InlineData(new byte[] { 0x3E, 0x01, 0xED, 0x44 }, 2, 0xFF, 0xBB)]                 // ED NEG
    public void FlagsFollowTheResult(byte[] code, int steps, int a, int f)
    {
        var cpu = TestRom.Run(steps, code).Cpu;
        Assert.Equal(a, cpu.AF.High);
        Assert.Equal(f, cpu.AF.Low);
    }

    [Fact]
    public void SixteenBitArithmeticSetsCarryHalfCarryAndZero()
    {
        // SCF; LD HL,1000; LD DE,0FFF; SBC HL,DE
        var sbc = TestRom.Run(4, 0x37, 0x21, 0x00, 0x10, 0x11, 0xFF, 0x0F, 0xED, 0x52).Cpu;
        Assert.Equal(0x0000, sbc.HL.Word);
        Assert.Equal(0x52, sbc.AF.Low);

        // OR A; LD HL,FFFF; LD BC,0001; ADC HL,BC
        var adc = TestRom.Run(4, 0xB7, 0x21, 0xFF, 0xFF, 0x01, 0x01, 0x00, 0xED, 0x4A).Cpu;
        Assert.Equal(0x0000, adc.HL.Word);
        Assert.Equal(0x51, adc.AF.Low);

        // LD HL,0FFF; LD BC,0001; ADD HL,BC keeps S Z P/V and sets H
        var add = TestRom.Run(3, 0x21, 0xFF, 0x0F, 0x01, 0x01, 0x00, 0x09).Cpu;
        Assert.Equal(0x1000, add.HL.Word);
        Assert.Equal(0x10, add.AF.Low);
    }

    [Fact]
    public void IndexPrefixesAddressWithSignedDisplacement()
    {
        // LD IX,C000; LD (IX+2),55; LD IY,C010; LD (IY-1),66; LD A,(IX+2); LD B,(IY-1)
        var machine = TestRom.Run(6, 0xDD, 0x21, 0x00, 0xC0, 0xDD, 0x36, 0x02, 0x55, 0xFD, 0x21, 0x10, 0xC0,
            0xFD, 0x36, 0xFF, 0x66, 0xDD, 0x7E, 0x02, 0xFD, 0x46, 0xFF);
        Assert.Equal(0x55, machine.MemoryBus.Read(0xC002));
        Assert.Equal(0x66, machine.MemoryBus.Read(0xC00F));
        Assert.Equal(0x55, machine.Cpu.AF.High);
        Assert.Equal(0x66, machine.Cpu.BC.High);

        // A DD byte before an unprefixed opcode runs that opcode for 4 more T-states.
        var fallback = TestRom.Run(0, 0xDD, 0x3C).Cpu;
        Assert.Equal(8, fallback.Step());
        Assert.Equal(0x01, fallback.AF.High);
    }

    [Fact]
    public void IndexedBitOperationsReadDisplacementBeforeOperation()
    {
        // LD IX,C000; SET 3,(IX+2); BIT 3,(IX+2); LD IY,C000; LD (IY+1),81; RLC (IY+1),B
        var machine = TestRom.Run(6, 0xDD, 0x21, 0x00, 0xC0, 0xDD, 0xCB, 0x02, 0xDE, 0xDD, 0xCB, 0x02, 0x5E,
            0xFD, 0x21, 0x00, 0xC0, 0xFD, 0x36, 0x01, 0x81, 0xFD, 0xCB, 0x01, 0x00);
        Assert.Equal(0x08, machine.MemoryBus.Read(0xC002));
        Assert.Equal(0x03, machine.MemoryBus.Read(0xC001));
        Assert.Equal(0x03, machine.Cpu.BC.High);
        Assert.Equal(0x05, machine.Cpu.AF.Low);

        var bit = TestRom.Run(3, 0xDD, 0x21, 0x00, 0xC0, 0xDD, 0xCB, 0x02, 0xDE, 0xDD, 0xCB, 0x02, 0x5E).Cpu;
        Assert.Equal(0x10, bit.AF.Low);
    }

    [Fact]
    public void ExtendedInstructionsMoveWordsAndNibbles()
    {
        // LD BC,1234; LD (C000),BC; LD DE,(C000); LD HL,C010; LD (HL),34; LD A,12; RLD
        var machine = TestRom.Run(7, 0x01, 0x34, 0x12, 0xED, 0x43, 0x00, 0xC0, 0xED, 0x5B, 0x00, 0xC0,
            0x21, 0x10, 0xC0, 0x36, 0x34, 0x3E, 0x12, 0xED, 0x6F);
        Assert.Equal(0x1234, machine.Cpu.DE.Word);
        Assert.Equal(0x42, machine.MemoryBus.Read(0xC010));
        Assert.Equal(0x13, machine.Cpu.AF.High);

        // IM 2; IM 0; LD BC,00DC; IN H,(C)
        var input = TestRom.Machine(0xED, 0x5E, 0xED, 0x46, 0x01, 0xDC, 0x00, 0xED, 0x60);
        input.IoBus.Joypad1Keyboard = 0xEF;
        for (var i = 0; i < 4; i++) input.Cpu.Step();
        Assert.Equal(0, input.Cpu.InterruptMode);
        Assert.Equal(0xEF, input.Cpu.HL.High);
        Assert.Equal(0xA8, input.Cpu.AF.Low);

        var unknown = TestRom.Run(0, 0xED, 0x00).Cpu;
        Assert.Throws<NotImplementedException>(() => unknown.Step());
    }

    [Fact]
    public void BlockInstructionsRepeatUntilDone()
    {
        var code = TestRom.Image(
            0x21, 0x00, 0x01, 0x11, 0x00, 0xC0, 0x01, 0x03, 0x00, 0xED, 0xB0,   // LDIR 3 bytes to C000
            0x21, 0x00, 0x01, 0x01, 0x05, 0x00, 0x3E, 0xBB, 0xED, 0xB1,         // CPIR for BB
            0x21, 0x03, 0x01, 0x06, 0x02, 0x0E, 0xBF, 0xED, 0xB3,               // OTIR 2 bytes to BF
            0x21, 0x06, 0x01, 0x01, 0xBF, 0x02, 0xED, 0xBB,                     // OTDR 2 bytes to BF
            0x21, 0x11, 0xC0, 0x01, 0xDC, 0x02, 0xED, 0xAA, 0xED, 0xBA);        // IND, INDR from DC
        new byte[] { 0xAA, 0xBB, 0xCC, 0x2A, 0x83, 0x84, 0x15 }.CopyTo(code, 0x100);
        var machine = new Core.SmsMachine();
        machine.LoadCartridge(code);
        var cpu = machine.Cpu;

        for (var i = 0; i < 6; i++) cpu.Step();
        Assert.Equal(0xCC, machine.MemoryBus.Read(0xC002));
        Assert.Equal(0, cpu.BC.Word);
        Assert.Equal(0, cpu.AF.Low & 0x04);

        for (var i = 0; i < 5; i++) cpu.Step();
        Assert.Equal(0x0102, cpu.HL.Word);
        Assert.Equal(3, cpu.BC.Word);
        Assert.Equal(0x40, cpu.AF.Low & 0x40);

        for (var i = 0; i < 5; i++) cpu.Step();
        Assert.Equal(0x2A, machine.VideoProcessor.Registers[3]);
        Assert.Equal(0, cpu.BC.High);

        for (var i = 0; i < 4; i++) cpu.Step();
        Assert.Equal(0x15, machine.VideoProcessor.Registers[4]);
        Assert.Equal(0x0104, cpu.HL.Word);

        machine.IoBus.Joypad1Keyboard = 0xEE;
        for (var i = 0; i < 4; i++) cpu.Step();
        Assert.Equal(0xEE, machine.MemoryBus.Read(0xC010));
        Assert.Equal(0xEE, machine.MemoryBus.Read(0xC011));
        Assert.Equal(0xC00F, cpu.HL.Word);
        Assert.Equal(0, cpu.BC.High);
    }

    [Fact]
    public void StackCallsAndReturns()
    {
        var code = TestRom.Image(
            0x31, 0xF0, 0xDF,       // LD SP,DFF0
            0x01, 0x34, 0x12,       // LD BC,1234
            0xC5, 0xD1,             // PUSH BC; POP DE
            0xAF,                   // XOR A (Z set)
            0xC4, 0x20, 0x00,       // CALL NZ,0020 not taken
            0xCD, 0x20, 0x00,       // CALL 0020
            0x18, 0xFE);
        new byte[] { 0xE3, 0xE3, 0xC9 }.CopyTo(code, 0x20);   // EX (SP),HL twice; RET
        var machine = new Core.SmsMachine();
        machine.LoadCartridge(code);
        var cpu = machine.Cpu;

        for (var i = 0; i < 8; i++) cpu.Step();
        Assert.Equal(0x1234, cpu.DE.Word);
        Assert.Equal(0x0021, cpu.PC);
        Assert.Equal(0x000F, cpu.HL.Word);
        Assert.Equal(0xDFEE, cpu.SP);

        cpu.Step();
        cpu.Step();
        Assert.Equal(0x000F, cpu.PC);
        Assert.Equal(0xDFF0, cpu.SP);
        Assert.Equal(0, cpu.HL.Word);

        var rst = TestRom.Run(2, 0x31, 0xF0, 0xDF, 0xFF).Cpu;
        Assert.Equal(0x0038, rst.PC);
        Assert.Equal(0xDFEE, rst.SP);
    }

    [Fact]
    public void InterruptsFollowModeAndEnableFlags()
    {
        // IM 1; EI; HALT; NOP; HALT; the handler at 38 is EI; RET
        var code = TestRom.Image(0xED, 0x56, 0xFB, 0x76, 0x00, 0x76);
        code[0x38] = 0xFB;
        code[0x39] = 0xC9;
        var machine = new Core.SmsMachine();
        machine.LoadCartridge(code);
        var cpu = machine.Cpu;
        for (var i = 0; i < 5; i++) cpu.Step();
        Assert.Equal(0x0003, cpu.PC);

        Assert.Equal(13, cpu.RequestInterrupt());
        Assert.Equal(0x0038, cpu.PC);
        Assert.False(cpu.IFF1);
        cpu.Step();
        cpu.Step();
        Assert.Equal(0x0004, cpu.PC);

        // An interrupt taken while running leaves none pending, so the next HALT waits.
        cpu.RequestInterrupt();
        for (var i = 0; i < 5; i++) cpu.Step();
        Assert.Equal(0x0005, cpu.PC);

        // LD A,80; LD I,A; IM 2; EI reads the vector at 80FF; DI refuses the request.
        var mode2 = TestRom.Image(0x3E, 0x80, 0xED, 0x47, 0xED, 0x5E, 0xFB, 0xF3);
        mode2[0x80FF] = 0x34;
        mode2[0x8100] = 0x12;
        var vectored = new Core.SmsMachine();
        vectored.LoadCartridge(mode2);
        for (var i = 0; i < 4; i++) vectored.Cpu.Step();
        Assert.Equal(19, vectored.Cpu.RequestInterrupt());
        Assert.Equal(0x1234, vectored.Cpu.PC);

        var disabled = TestRom.Run(5, 0x3E, 0x80, 0xED, 0x47, 0xED, 0x5E, 0xFB, 0xF3).Cpu;
        Assert.Equal(0, disabled.RequestInterrupt());
        Assert.Equal(0x0008, disabled.PC);
    }
}
