/*
 * Emulates a Z80 processor. Step fetches one opcode at PC through ReadMemory, advances R, and
 * dispatches through ExecuteOpcode and its CB, DD, ED and FD handlers, then adds the returned base
 * T-state count to TotalTStates. Memory traffic goes to the IMemory given to the constructor, and
 * port traffic goes to the IIoBus. Every opcode fetch, operand fetch, memory read, memory write
 * and stack access first asks WaitStateCallback for extra T-states and adds them straight to
 * TotalTStates; port accesses are never charged. Flags live in AF.Low and are rebuilt by shared
 * helpers such as AddA, SubA, Inc8 and PerformShift, using the static even-parity table. The host
 * raises interrupts by calling RequestInterrupt between Steps, while SaveState and LoadState copy
 * registers, counters and interrupt state to and from a binary stream in one fixed order.
 */
using Core.Interfaces;
using System;
using System.IO;

namespace Core.Cpu
{
    /// <summary>
    /// Z80 CPU emulator with half-carry flags and register layouts.
    /// </summary>
    public class Z80
    {
        // Flag Pattern using Low Byte:
        // S Z Y H X P/V N C
        // 7 6 5 4 3 2 1 0
        
        private static readonly byte[] ParityTable = new byte[256];

        /// <summary>
        /// Fills ParityTable once for the whole process. Entry i holds FlagPV when i has an even
        /// number of set bits, and 0 otherwise, so callers can OR the entry straight into F.
        /// Example: 0x03 has two set bits and gets FlagPV, 0x07 has three and gets 0, and 0x00
        /// counts as even.
        /// </summary>
        static Z80()
        {
            for (int i = 0; i < 256; i++)
            {
                int p = 0;
                for (int j = 0; j < 8; j++)
                {
                    if ((i & (1 << j)) != 0) p++;
                }
                ParityTable[i] = (byte)((p % 2 == 0) ? FlagPV : 0);
            }
        }
        /// <summary>
        /// Running cycle count. Step adds each instruction's base cost, and ApplyWaitStates adds
        /// callback delays as the accesses happen. Reset sets it to zero and LoadState overwrites
        /// it.
        /// </summary>
        public long TotalTStates { get; set; }
        
        /// <summary>
        /// Only IM sets this, to 0, 1 or 2, and RequestInterrupt treats mode 0 the same as mode 1.
        /// </summary>
        public int InterruptMode { get; private set; }
        public bool IFF1 { get; private set; }
        public bool IFF2 { get; private set; }
        /// <summary>
        /// Every RequestInterrupt call sets this. Accepting the request clears it, and so does a
        /// HALT that finds it set. While it is set, HALT falls through instead of waiting.
        /// </summary>
        public bool InterruptRequested { get; private set; }

        /// <summary>
        /// Set while a HALT waits, so the interrupt that ends it returns to the instruction after
        /// the HALT rather than to the HALT itself.
        /// </summary>
        private bool _halted;

        /// <summary>
        /// Receives the address about to be accessed and the current TotalTStates, and returns the
        /// extra T-states that access costs. When it is null, accesses cost nothing extra.
        /// </summary>
        public Func<ushort, long, int>? WaitStateCallback { get; set; }
        
        /// <summary>
        /// Each pair exposes Word plus its High and Low bytes, and AF.Low is the F register laid
        /// out as in the flag pattern above. The primed pairs are only reached by swapping them in
        /// with EX AF,AF' or EXX.
        /// </summary>
        public RegisterPair AF, BC, DE, HL, AF_Prime, BC_Prime, DE_Prime, HL_Prime, IX, IY;
        /// <summary>
        /// Each fetch advances PC, and because it is a ushort it wraps from 0xFFFF to 0x0000.
        /// </summary>
        public ushort PC;
        public ushort SP;
        public byte I, R;

        private readonly IMemory _memory;
        private readonly IIoBus _ioBus;

        /// <summary>
        /// Stores both buses and then calls Reset, so a new instance starts at PC 0 with interrupts
        /// disabled and mode 0 selected.
        /// </summary>
        public Z80(IMemory memory, IIoBus ioBus)
        {
            _memory = memory;
            _ioBus = ioBus;
            Reset();
        }

        /// <summary>
        /// Zeroes the registers, the flags, the interrupt flip-flops and the cycle count, but sets
        /// SP to 0xFFFF, so the first push writes to 0xFFFE and 0xFFFD. InterruptRequested and
        /// WaitStateCallback keep their current values.
        /// </summary>
        public void Reset()
        {
            PC = 0000;
            SP = 0xFFFF;
            AF.Word = 0x0000;
            BC.Word = 0x0000;
            DE.Word = 0x0000;
            HL.Word = 0x0000;
            AF_Prime.Word = 0x0000;
            BC_Prime.Word = 0x0000;
            DE_Prime.Word = 0x0000;
            HL_Prime.Word = 0x0000;
            IX.Word = 0x0000;
            IY.Word = 0x0000;
            I = 0x00;
            R = 0x00;
            IFF1 = false;
            IFF2 = false;
            _halted = false;
            InterruptMode = 0;
            TotalTStates = 0;
        }

        /// <summary>
        /// Field order and widths must match LoadState exactly: 8 + 4 + 4 * 1 + 10 * 2 + 2 * 2 + 2
        /// * 1 = 42 bytes.
        /// </summary>
        public void SaveState(BinaryWriter bw)
        {
            bw.Write(TotalTStates);
            bw.Write(InterruptMode);
            bw.Write(IFF1);
            bw.Write(IFF2);
            bw.Write(InterruptRequested);
            bw.Write(_halted);

            // Each register pair goes out as its 16-bit Word, so its two bytes are saved and
            // restored together.
            bw.Write(AF.Word);
            bw.Write(BC.Word);
            bw.Write(DE.Word);
            bw.Write(HL.Word);
            bw.Write(AF_Prime.Word);
            bw.Write(BC_Prime.Word);
            bw.Write(DE_Prime.Word);
            bw.Write(HL_Prime.Word);
            bw.Write(IX.Word);
            bw.Write(IY.Word);

            bw.Write(PC);
            bw.Write(SP);
            bw.Write(I);
            bw.Write(R);
        }

        /// <summary>
        /// Reads the fields back in the same order SaveState writes them. Each value is assigned as
        /// soon as it is read, so a stream that ends early throws partway through and leaves the
        /// fields read so far already replaced. InterruptMode is taken as stored, and any value
        /// other than 0, 1 or 2 makes the next accepted RequestInterrupt throw.
        /// </summary>
        public void LoadState(BinaryReader br)
        {
            TotalTStates = br.ReadInt64();
            InterruptMode = br.ReadInt32();
            IFF1 = br.ReadBoolean();
            IFF2 = br.ReadBoolean();
            InterruptRequested = br.ReadBoolean();
            _halted = br.ReadBoolean();

            AF.Word = br.ReadUInt16();
            BC.Word = br.ReadUInt16();
            DE.Word = br.ReadUInt16();
            HL.Word = br.ReadUInt16();
            AF_Prime.Word = br.ReadUInt16();
            BC_Prime.Word = br.ReadUInt16();
            DE_Prime.Word = br.ReadUInt16();
            HL_Prime.Word = br.ReadUInt16();
            IX.Word = br.ReadUInt16();
            IY.Word = br.ReadUInt16();

            PC = br.ReadUInt16();
            SP = br.ReadUInt16();
            I = br.ReadByte();
            R = br.ReadByte();
        }

        /// <summary>
        /// The delay is charged before the access itself, so the callback sees the T-state count at
        /// the moment that access starts. These extra T-states go straight into TotalTStates and
        /// are not part of the value Step returns.
        /// </summary>
        private void ApplyWaitStates(ushort address)
        {
            if (WaitStateCallback != null)
            {
                TotalTStates += WaitStateCallback(address, TotalTStates);
            }
        }

        /// <summary>
        /// Returns the T-states used to accept the request: 13 in modes 0 and 1, 19 in mode 2, or 0
        /// when IFF1 is clear. This count is not added to TotalTStates, so the caller must add it;
        /// only the wait states of the push and the vector reads are added here. Example in mode 2
        /// with I = 0x3B: the table address is 0x3BFF, the new PC's low byte comes from 0x3BFF and
        /// its high byte from 0x3C00.
        /// </summary>
        public int RequestInterrupt()
        {
            InterruptRequested = true;

            // A refused request stays pending in InterruptRequested. A later EI does not deliver
            // it, because only a new RequestInterrupt call can jump to a handler. A HALT that
            // finds the flag set ends without any jump.
            if (!IFF1) return 0;

            IFF1 = false;
            IFF2 = false;
            // Accepting the request uses it up, so a later HALT waits for the next one; a HALT
            // that was waiting ends here, and the handler returns past it.
            InterruptRequested = false;
            if (_halted) { _halted = false; PC++; }

            // The pushed value is the return address: the next instruction, or, after the HALT
            // adjustment above, the instruction following the HALT.
            Push(PC);

            if (InterruptMode == 0 || InterruptMode == 1)
            {
                // Modes 0 and 1 both behave like RST 38h, so no byte is read from the data bus.
                PC = 0x0038;
                return 13;
            }
            else if (InterruptMode == 2) 
            {
                ushort vector = (ushort)((I << 8) | 0xFF); 
                byte low = ReadMemory(vector);
                byte high = ReadMemory((ushort)(vector + 1));
                PC = (ushort)((high << 8) | low);
                return 19;
            }
            
            // This line is reached only when InterruptMode holds a value IM never sets, such as
            // one restored by LoadState.
            throw new NotImplementedException($"Interrupt Mode {InterruptMode} not implemented!");
        }

        /// <summary>
        /// Reads the byte at PC after charging wait states for that address, then post-increments
        /// PC. Prefix handlers use it for their second opcode byte, displacements and immediates.
        /// </summary>
        public byte FetchByte() 
        { 
            ApplyWaitStates(PC);
            return _memory.Read(PC++);
        }

        /// <summary>
        /// Reads the operand little-endian: bytes 0x34 then 0x12 give 0x1234, and PC ends up two
        /// higher.
        /// </summary>
        private ushort FetchWord() 
        { 
            byte low = FetchByte(); 
            byte high = FetchByte(); 
            return (ushort)((high << 8) | low); 
        }

        public byte ReadMemory(ushort address)
        {
            ApplyWaitStates(address);
            return _memory.Read(address);
        }

        public void WriteMemory(ushort address, byte data)
        {
            ApplyWaitStates(address);
            _memory.Write(address, data);
        }

        /// <summary>
        /// No wait states are charged here, so any port timing is up to the IIoBus implementation.
        /// </summary>
        private byte ReadPort(ushort portAddress)
        {
            return _ioBus.ReadPort(portAddress);
        }

        /// <summary>
        /// IN r,(C) for every register: reads port BC, sets S, Z and parity from the value, keeps
        /// carry, and clears H and N.
        /// </summary>
        private byte ReadPortWithFlags()
        {
            // The whole of BC is the port address, with B as the high byte and C as the low byte.
            byte val = ReadPort(BC.Word);
            // Only the carry survives from the old F; every other bit starts clear and is set
            // below from the value read.
            byte f = (byte)(AF.Low & FlagC);
            if ((val & 0x80) != 0) f |= FlagS;
            if (val == 0) f |= FlagZ;
            f |= ParityTable[val];
            // X and Y are copied from bits 3 and 5 of the value read, as the arithmetic helpers do
            // with their results.
            f |= (byte)(val & (FlagY | FlagX));
            AF.Low = f;
            return val;
        }

        /// <summary>
        /// Returns the base T-states of one instruction, prefixed forms included. Wait states are
        /// not in this value because ApplyWaitStates has already added them to TotalTStates. The
        /// opcode byte comes through ReadMemory(PC++), which charges the same wait state as
        /// FetchByte. Prefix, displacement and operand bytes come through FetchByte, so R advances
        /// only once per Step.
        /// </summary>
        public int Step()
        {
            byte opcode = ReadMemory(PC++);
            // R advances once per opcode fetch, and only its low 7 bits count: 0x7F becomes 0x00,
            // and a bit 7 written by LD R,A is kept.
            R = (byte)((R & 0x80) | ((R + 1) & 0x7F));
            
            // The opcode is executed only after R has been updated, so LD A,R already sees the
            // incremented value.
            int tStates = ExecuteOpcode(opcode);
            
            TotalTStates += tStates;
            return tStates;
        }

        /// <summary>
        /// Prints one field per flag from bit 7 down to bit 0. Example: F = 0x41 gives "S:0 Z:1 Y:0
        /// H:0 X:0 P/V:0 N:0 C:1".
        /// </summary>
        public string GetFlagsString()
        {
            byte F = AF.Low;
            return $"S:{(F >> 7) & 1} " +
                   $"Z:{(F >> 6) & 1} " +
                   $"Y:{(F >> 5) & 1} " +
                   $"H:{(F >> 4) & 1} " +
                   $"X:{(F >> 3) & 1} " +
                   $"P/V:{(F >> 2) & 1} " +
                   $"N:{(F >> 1) & 1} " +
                   $"C:{F & 1}";
        }

        #region Flag & Math Helpers

        /// <summary>
        /// Subtracts in int so that a borrow shows up as a negative result. CP passes isCompare =
        /// true: A is left unchanged and X and Y come from the operand instead of the result.
        /// Example: A = 0x80 minus 0x01 gives 0x7F, with H set (0 - 1 &lt; 0), PV set (the operands
        /// differ in sign and the result's sign differs from A's), N set, and C clear.
        /// </summary>
        private void SubA(byte value, bool isCompare)
        {
            int a = AF.High - value;
            byte flags = 0;

            // Masking a negative int still reads bit 7 of the 8-bit result because int is two's
            // complement; for example, -1 & 0x80 is 0x80.
            if ((a & 0x80) != 0) flags |= FlagS;
            if ((byte)a == 0) flags |= FlagZ;
            if (((AF.High & 0x0F) - (value & 0x0F)) < 0) flags |= FlagH;
            // Overflow happens only when A and the operand have different signs and the result's
            // sign differs from A's.
            if (((AF.High ^ value) & (AF.High ^ a) & 0x80) != 0) flags |= FlagPV;
            flags |= FlagN;
            if (a < 0) flags |= FlagC;

            flags |= (byte)((isCompare ? value : a) & 0x28);     // X/Y flags

            AF.Low = flags;
            if (!isCompare) AF.High = (byte)a;
        }

        /// <summary>
        /// The carry is taken as 0 or 1 because FlagC is bit 0. Example: A = 0x00, value 0x00,
        /// carry 1 gives result -1, so A becomes 0xFF with S, H, N and C set and Z clear.
        /// </summary>
        private void SbcA(byte value)
        {
            byte a = AF.High;
            byte carry = (byte)(AF.Low & FlagC);
            int result = a - value - carry;

            byte flags = 0;
            if ((result & 0x80) != 0) flags |= FlagS;
            if ((byte)result == 0) flags |= FlagZ;
            if (((a & 0x0F) - (value & 0x0F) - carry) < 0) flags |= FlagH;
            if (((a ^ value) & (a ^ result) & 0x80) != 0) flags |= FlagPV;
            flags |= FlagN;
            if (result < 0) flags |= FlagC;
            flags |= (byte)(result & 0x28);

            AF.Low = flags;
            AF.High = (byte)result;
        }

        private void Sbc16(ushort value)
        {
            int hl = HL.Word;
            int carry = AF.Low & FlagC;
            int result = hl - value - carry;

            byte flags = 0;
            if ((result & 0x8000) != 0) flags |= FlagS;
            if ((ushort)result == 0) flags |= FlagZ;
            if (((hl & 0x0FFF) - (value & 0x0FFF) - carry) < 0) flags |= FlagH;
            if ((((hl ^ value) & (hl ^ result)) & 0x8000) != 0) flags |= FlagPV;
            flags |= FlagN;
            if (result < 0) flags |= FlagC;
            flags |= (byte)((result >> 8) & 0x28);

            AF.Low = flags;
            HL.Word = (ushort)result;
        }

        /// <summary>
        /// Used by SBC HL,rr in the ED table. Example: HL = 0x0000, value 0x0001, carry 0 gives res
        /// = -1, so HL becomes 0xFFFF with S, H, N and C set.
        /// </summary>
        private void SbcHl(ushort value)
        {
            int hl = HL.Word;
            int val = value;
            int carry = AF.Low & FlagC;
            int res = hl - val - carry;

            byte f = FlagN;
            if (((res >> 8) & 0xFF & 0x80) != 0) f |= FlagS;
            if (((res & 0xFFFF) == 0)) f |= FlagZ;
            // A borrow out of bit 11 leaves bit 12 set in the low-12-bit difference, negative
            // results included. Example: 0x000 - 0x001 is -1, which has bit 12 set, so H is set;
            // any difference from 0 to 0xFFF leaves bit 12 clear.
            if ((((hl & 0x0FFF) - (val & 0x0FFF) - carry) & 0x1000) != 0) f |= FlagH;
            if ((((hl ^ val) & (hl ^ res) & 0x8000) != 0)) f |= FlagPV;
            if (res < 0) f |= FlagC;
            f |= (byte)((res >> 8) & 0x28);

            AF.Low = f;
            HL.Word = (ushort)(res & 0xFFFF);
        }

        /// <summary>
        /// Carry is kept from the old F, and N is set. H is set when the low nibble was 0 and had
        /// to borrow, for example 0x10 becoming 0x0F. PV is set only when 0x80 becomes 0x7F.
        /// </summary>
        private byte Dec8(byte value)
        {
            byte result = (byte)(value - 1);
            byte cFlag = (byte)(AF.Low & FlagC);
            byte flags = 0b00000000;
            if ((result & 0x80) != 0) flags |= FlagS;
            if (result == 0) flags |= FlagZ;
            if ((value & 0x0F) == 0) flags |= FlagH;
            if (value == 0x80) flags |= FlagPV;
            flags |= FlagN;
            flags |= cFlag;
            flags |= (byte)(result & 0x28);
            AF.Low = flags;
            return result;
        }

        /// <summary>
        /// Carry is kept and N ends up clear. H is set when the low nibble was 0xF, and PV only for
        /// 0x7F becoming 0x80. Example: 0xFF becomes 0x00 with Z and H set and carry unchanged.
        /// </summary>
        private byte Inc8(byte value)
        {
            byte result = (byte)(value + 1);
            byte cFlag = (byte)(AF.Low & FlagC);
            byte flags = 0b00000000;
            if ((result & 0x80) != 0) flags |= FlagS;
            if (result == 0) flags |= FlagZ;
            if ((value & 0x0F) == 0x0F) flags |= FlagH;
            if (value == 0x7F) flags |= FlagPV;
            flags |= cFlag;
            flags |= (byte)(result & 0x28);
            AF.Low = flags;
            return result;
        }

        /// <summary>
        /// H is always set after AND, while N and C are always cleared. PV takes the parity of the
        /// result from ParityTable.
        /// </summary>
        private void And(byte value)
        {
            AF.High &= value;
            AF.Low = FlagH;
            if ((AF.High & 0x80) != 0) AF.Low |= FlagS;
            if (AF.High == 0) AF.Low |= FlagZ;
            AF.Low |= ParityTable[AF.High];
            AF.Low |= (byte)(AF.High & 0x28);
        }

        /// <summary>
        /// OR and XOR clear H, N and C, then set S, Z, parity and X/Y from the result.
        /// </summary>
        private void Or(byte value)
        {
            AF.High |= value;
            AF.Low = 0x00;
            if ((AF.High & 0x80) != 0) AF.Low |= FlagS;
            if (AF.High == 0) AF.Low |= FlagZ;
            AF.Low |= ParityTable[AF.High];
            AF.Low |= (byte)(AF.High & 0x28);
        }

        /// <summary>
        /// XOR A with itself gives 0x00, which sets Z and PV, because zero has even parity.
        /// </summary>
        private void Xor(byte value)
        {
            AF.High ^= value;
            AF.Low = 0x00;
            if ((AF.High & 0x80) != 0) AF.Low |= FlagS;
            if (AF.High == 0) AF.Low |= FlagZ;
            AF.Low |= ParityTable[AF.High];
            AF.Low |= (byte)(AF.High & 0x28);
        }

        // 16-bit ADD target (ADD HL/IX/IY, rr)
        private void Add16(ref RegisterPair dest, ushort value)
        {
            // Used for ADD HL/IX/IY,rr. S, Z and PV keep their old values, N is cleared because it
            // is not in the kept mask, H reports a carry out of bit 11, and C a carry out of bit
            // 15. Example: 0x0FFF + 0x0001 gives 0x1000 with H set and C clear; X and Y come from
            // the high byte 0x10, so both are clear.
            int result = dest.Word + value;
            byte flags = (byte)(AF.Low & (FlagS | FlagZ | FlagPV));
            if ((dest.Word & 0x0FFF) + (value & 0x0FFF) > 0x0FFF) flags |= FlagH;
            if (result > 0xFFFF) flags |= FlagC;
            flags |= (byte)((result >> 8) & (FlagY | FlagX));
            AF.Low = flags;
            dest.Word = (ushort)result;
        }

        /// <summary>
        /// Bit masks for F matching the layout above. FlagY and FlagX together make 0x28, the
        /// literal that several helpers use to copy bits 5 and 3 from a result.
        /// </summary>
        private const byte FlagC = 0b00000001;
        private const byte FlagN = 0b00000010;
        private const byte FlagPV = 0b00000100;
        private const byte FlagH = 0b00010000;
        private const byte FlagZ = 0b01000000;
        private const byte FlagS = 0b10000000;
        private const byte FlagY = 0b00100000;
        private const byte FlagX = 0b00001000;

        /// <summary>
        /// Example: 0x7F + 0x01 gives 0x80 with S, H and PV set and C clear, while 0xFF + 0x01
        /// gives 0x00 with Z, H and C set.
        /// </summary>
        private void AddA(byte operand)
        {
            byte oldA = AF.High;
            int result = oldA + operand;
            AF.High = (byte)result;
            byte flags = 0b00000000;
            if ((AF.High & 0x80) != 0) flags |= FlagS;
            if (AF.High == 0) flags |= FlagZ;
            if (((oldA & 0x0F) + (operand & 0x0F)) > 0x0F) flags |= FlagH;

            // This two-step test also catches two negative operands giving a non-negative sum, for
            // example 0x80 + 0x80 = 0x00, which sets PV.
            bool signsAgreeBeforeOperation = ((oldA ^ operand) & 0x80) == 0;
            bool positiveSignTurnsNegative = ((oldA ^ AF.High) & 0x80) != 0;
            if (signsAgreeBeforeOperation && positiveSignTurnsNegative) flags |= FlagPV;

            if (result > 0xFF) flags |= FlagC;
            flags |= (byte)(AF.High & 0x28);
            AF.Low = flags;
        }

        /// <summary>
        /// Adds the carry as 0 or 1. (a ^ ~operand) has bit 7 set when a and the operand have the
        /// same sign, so PV needs that and a sign change in the result. Example: 0x7F + 0x00 +
        /// carry 1 gives 0x80 with S, H and PV set.
        /// </summary>
        private void AdcA(byte operand)
        {
            int a = AF.High;
            int carry = AF.Low & FlagC;
            int result = a + operand + carry;
            byte flags = 0;

            if ((result & 0x80) != 0) flags |= FlagS;
            if ((result & 0xFF) == 0) flags |= FlagZ;
            if (((a & 0x0F) + (operand & 0x0F) + carry) > 0x0F) flags |= FlagH;
            if ((((a ^ ~operand) & (a ^ result) & 0x80) != 0)) flags |= FlagPV;
            if (result > 0xFF) flags |= FlagC;
            flags |= (byte)(result & 0x28);

            AF.Low = flags;
            AF.High = (byte)result;
        }

        /// <summary>
        /// Used by ADC HL,rr in the ED table. S, Z, H and X/Y are taken from the 16-bit result,
        /// with H reporting a carry out of bit 11. Example: HL = 0x7FFF, value 0, carry 1 gives
        /// 0x8000 with S, H and PV set and C clear.
        /// </summary>
        private void Adc16(ushort value)
        {
            int hl = HL.Word;
            int carry = AF.Low & FlagC;
            int result = hl + value + carry;
            byte flags = 0;

            if ((result & 0x8000) != 0) flags |= FlagS;
            if ((result & 0xFFFF) == 0) flags |= FlagZ;
            if (((hl & 0x0FFF) + (value & 0x0FFF) + carry) > 0x0FFF) flags |= FlagH;
            if ((((hl ^ ~value) & (hl ^ result) & 0x8000) != 0)) flags |= FlagPV;
            if (result > 0xFFFF) flags |= FlagC;
            flags |= (byte)((result >> 8) & 0x28);

            AF.Low = flags;
            HL.Word = (ushort)result;
        }

        private void AdcHl(ushort value)
        {
            int hl = HL.Word;
            int val = value;
            int carry = AF.Low & FlagC;
            int res = hl + val + carry;

            byte f = 0b00000000;
            if (((res >> 8) & 0xFF & 0x80) != 0) f |= FlagS;
            if (((res & 0xFFFF) == 0)) f |= FlagZ;
            if ((((hl & 0x0FFF) + (val & 0x0FFF) + carry) & 0x1000) != 0) f |= FlagH;
            if ((((hl ^ ~val) & (hl ^ res) & 0x8000) != 0)) f |= FlagPV;
            if ((res & 0x10000) != 0) f |= FlagC;
            f |= (byte)((res >> 8) & 0x28);

            AF.Low = f;
            HL.Word = (ushort)(res & 0xFFFF);
        }

        /// <summary>
        /// shiftType comes from bits 3 to 5 of a CB-style opcode: 0 RLC, 1 RRC, 2 RL, 3 RR, 4 SLA,
        /// 5 SRA, 6 shift left with 1 entering bit 0, 7 SRL. Types 2 and 3 rotate the old carry in,
        /// while 0 and 1 rotate the outgoing bit back in.
        /// </summary>
        private byte PerformShift(int shiftType, byte val)
        {
            bool carry = false;
            bool cFlag = (AF.Low & FlagC) != 0;

            switch (shiftType)
            {
                case 0: carry = (val & 0x80) != 0; val = (byte)((val << 1) | (carry ? 1 : 0)); break;
                case 1: carry = (val & 0x01) != 0; val = (byte)((val >> 1) | (carry ? 0x80 : 0)); break;
                case 2: carry = (val & 0x80) != 0; val = (byte)((val << 1) | (cFlag ? 1 : 0)); break;
                case 3: carry = (val & 0x01) != 0; val = (byte)((val >> 1) | (cFlag ? 0x80 : 0)); break;
                case 4: carry = (val & 0x80) != 0; val = (byte)(val << 1); break;
                // The sign bit is copied back into bit 7. Example: 0x81 becomes 0xC0 with carry
                // set.
                case 5: carry = (val & 0x01) != 0; byte sign = (byte)(val & 0x80); val = (byte)((val >> 1) | sign); break;
                // 0x80 becomes 0x01 with carry set, since bit 0 is always forced to 1.
                case 6: carry = (val & 0x80) != 0; val = (byte)((val << 1) | 0x01); break;
                case 7: carry = (val & 0x01) != 0; val >>= 1; break;
                default: throw new NotImplementedException($"Shift type {shiftType} not implemented!");
            }

            // F is rebuilt from scratch, so H and N always end up clear and earlier flags are
            // dropped.
            byte f = 0;
            if (carry) f |= FlagC;
            if ((val & 0x80) != 0) f |= FlagS;
            if (val == 0) f |= FlagZ;
            f |= ParityTable[val];
            f |= (byte)(val & 0x28);
            AF.Low = f;
            return val;
        }

        /// <summary>
        /// Decrements SP before each write, storing the high byte above the low one. Example: SP =
        /// 0x0000 and value 0x1234 write 0x12 at 0xFFFF and 0x34 at 0xFFFE, leaving SP = 0xFFFE.
        /// </summary>
        private void Push(ushort value)
        {
            SP--;
            WriteMemory(SP, (byte)(value >> 8));
            SP--;
            WriteMemory(SP, (byte)(value & 0xFF));
        }

        private ushort Pop()
        {
            // Reverses Push: low byte first from SP, then the high byte, with SP ending two higher
            // and wrapping past 0xFFFF.
            byte low = ReadMemory(SP++);
            byte high = ReadMemory(SP++);
            return (ushort)((high << 8) | low);
        }

        #endregion

        /// <summary>
        /// Decodes one unprefixed opcode whose byte has already been fetched and returns its base
        /// T-state count. The CB, DD, ED and FD prefixes hand off to their own handlers. DD and FD
        /// also call back here for bytes they do not handle themselves.
        /// </summary>
        internal int ExecuteOpcode(byte opcode)
        {
            // These are declared ahead of the switch because cases without braces share the switch
            // body's scope. For the same reason, locals in unbraced cases get unique names such as
            // rlaMSB, f17 and f1F.
            sbyte offset = 0;
            byte oldCarry = 0;
            switch (opcode)
            {
                // --- Standard Unprefixed Instructions ---
                case 0x00: return 4;                                   // NOP
                case 0x01: { BC.Word = FetchWord(); return 10; }       // LD BC, nn
                case 0x02: { WriteMemory(BC.Word, AF.High); return 7; }// LD (BC), A
                case 0x03: { BC.Word++; return 6; }                    // INC BC
                case 0x04: { BC.High = Inc8(BC.High); return 4; }      // INC B
                case 0x05: { BC.High = Dec8(BC.High); return 4; }      // DEC B
                case 0x06: { BC.High = FetchByte(); return 7; }        // LD B, n
                
                case 0x07: { // RLCA
                    byte bit7 = (byte)(AF.High >> 7);
                    AF.High = (byte)((AF.High << 1) | bit7);
                    // The rotates on A keep S, Z and PV and clear H and N. Only C and the X/Y bits
                    // of the new A change.
                    byte fl = (byte)(AF.Low & (FlagPV | FlagZ | FlagS));
                    if (bit7 != 0) fl |= FlagC;
                    fl |= (byte)(AF.High & (FlagY | FlagX));
                    AF.Low = fl;
                    return 4;
                }
                case 0x08: // EX AF, AF'
                {
                    // Only AF is swapped here; EXX swaps the other three pairs.
                    ushort spill = AF.Word;
                    AF.Word = AF_Prime.Word;
                    AF_Prime.Word = spill;
                    return 4;
                }
                case 0x09: { Add16(ref HL, BC.Word); return 11; }      // ADD HL, BC
                case 0x0A: { AF.High = ReadMemory(BC.Word); return 7; }// LD A, (BC)
                case 0x0B: { BC.Word--; return 6; }                    // DEC BC
                case 0x0C: { BC.Low = Inc8(BC.Low); return 4; }        // INC C
                case 0x0D: { BC.Low = Dec8(BC.Low); return 4; }        // DEC C
                case 0x0E: { BC.Low = FetchByte(); return 7; }         // LD C, n

                case 0x0F: { // RRCA
                    byte bit0 = (byte)(AF.High & 1);
                    AF.High = (byte)((AF.High >> 1) | (bit0 << 7));
                    byte fl = (byte)(AF.Low & (FlagPV | FlagZ | FlagS));
                    fl |= bit0; // FlagC is 1, so bit0 == FlagC
                    fl |= (byte)(AF.High & (FlagY | FlagX));
                    AF.Low = fl;
                    return 4;
                }
                case 0x10: // DJNZ
                    {
                        // B is decremented as a byte without changing flags. If B is 1 the loop
                        // falls through, and if B is 0 it wraps to 0xFF, which gives 256 passes.
                        offset = (sbyte)FetchByte();
                        BC.High--;
                        if (BC.High != 0)
                        {
                            // The offset is added after the operand fetch, so it is relative to
                            // the next instruction. Example: DJNZ at 0x1000 with offset 0xFE (-2)
                            // returns to 0x1000.
                            PC = (ushort)(PC + offset);
                            return 13;
                        }
                        return 8;
                    }
                case 0x11: { DE.Word = FetchWord(); return 10; }       // LD DE, nn
                case 0x12: { WriteMemory(DE.Word, AF.High); return 7; }// LD (DE), A
                case 0x13: { DE.Word++; return 6; }                    // INC DE
                case 0x14: { DE.High = Inc8(DE.High); return 4; }      // INC D
                case 0x15: { DE.High = Dec8(DE.High); return 4; }      // DEC D
                case 0x16: { DE.High = FetchByte(); return 7; }        // LD D, n

                case 0x17: // RLA
                    // The old carry enters bit 0 and bit 7 goes out to C. Example: A = 0x80 with C
                    // clear gives A = 0x00 and C set.
                    oldCarry = (byte)(AF.Low & FlagC);
                    byte rlaMSB = (byte)((AF.High & 0x80) != 0 ? 1 : 0);
                    AF.High = (byte)((AF.High << 1) | oldCarry);
                    byte f17 = (byte)(AF.Low & (FlagPV | FlagZ | FlagS));
                    if (rlaMSB != 0) f17 |= FlagC;
                    f17 |= (byte)(AF.High & (FlagY | FlagX));
                    AF.Low = f17;
                    return 4;
                // JR e always jumps and costs 12; the conditional forms below cost 12 when taken
                // and 7 when not.
                case 0x18: { sbyte rel = (sbyte)FetchByte(); PC = (ushort)(PC + rel); return 12; }
                case 0x19: { Add16(ref HL, DE.Word); return 11; }      // ADD HL, DE
                case 0x1A: { AF.High = ReadMemory(DE.Word); return 7; }// LD A, (DE)
                case 0x1B: { DE.Word--; return 6; }                    // DEC DE
                case 0x1C: { DE.Low = Inc8(DE.Low); return 4; }        // INC E
                case 0x1D: { DE.Low = Dec8(DE.Low); return 4; }        // DEC E
                case 0x1E: { DE.Low = FetchByte(); return 7; }         // LD E, n

                case 0x1F: // RRA
                    oldCarry = (byte)(AF.Low & FlagC);
                    byte rraLSB = (byte)(AF.High & 0x01);
                    AF.High = (byte)((AF.High >> 1) | (oldCarry << 7));
                    byte f1F = (byte)(AF.Low & (FlagPV | FlagZ | FlagS));
                    if (rraLSB != 0) f1F |= FlagC;
                    f1F |= (byte)(AF.High & (FlagY | FlagX));
                    AF.Low = f1F;
                    return 4;
                // The displacement byte is fetched either way, so PC passes the operand even when
                // the jump is not taken.
                case 0x20: { offset = (sbyte)FetchByte(); if ((AF.Low & FlagZ) == 0) { PC = (ushort)(PC + offset); return 12; } return 7; }
                case 0x21: { HL.Word = FetchWord(); return 10; }       // LD HL, nn
                // Stores L at nn and H at nn + 1, which wraps, so nn = 0xFFFF writes H to 0x0000.
                case 0x22: { ushort a = FetchWord(); WriteMemory(a, HL.Low); WriteMemory((ushort)(a + 1), HL.High); return 16; }
                case 0x23: { HL.Word++; return 6; }                    // INC HL
                case 0x24: { HL.High = Inc8(HL.High); return 4; }      // INC H
                case 0x25: { HL.High = Dec8(HL.High); return 4; }      // DEC H
                case 0x26: { HL.High = FetchByte(); return 7; }        // LD H, n
                
                case 0x27: // DAA
                    byte ofDAA = AF.High;
                    // DAA chooses a correction of 0x00, 0x06, 0x60 or 0x66 from A, H and C, then
                    // adds it or subtracts it depending on N.
                    int correctionFactor = 0;
                    byte flagsDAA = AF.Low;
                    bool cFlagSet = (flagsDAA & FlagC) != 0;
                    bool hFlagSet = (flagsDAA & FlagH) != 0;
                    bool nFlagSet = (flagsDAA & FlagN) != 0;

                    // 0x06 fixes the low digit when it is above 9 or when the last operation
                    // carried or borrowed out of bit 3.
                    if (hFlagSet || (ofDAA & 0x0F) > 9) correctionFactor |= 0x06;
                    // 0x60 fixes the high digit and sets the carry. Example: A = 0x9A needs it
                    // because 0x9A > 0x99, and A = 0x15 with C clear does not.
                    if (cFlagSet || ofDAA > 0x99 || (ofDAA >= 0x90 && (ofDAA & 0x0F) > 9))
                    {
                        correctionFactor |= 0x60;
                        cFlagSet = true;
                    }

                    bool carryHalf = false;
                    // After a subtraction the correction is subtracted, and H stays set only if it
                    // was set and the low digit is below 6. Example: 0x42 - 0x15 leaves 0x2D with
                    // N and H set; the correction 0x06 gives 0x27, and H clears because 0xD is not
                    // below 6.
                    if (nFlagSet)
                    {
                        carryHalf = hFlagSet && ((ofDAA & 0x0F) < 6);
                        ofDAA = (byte)(ofDAA - correctionFactor);
                    }
                    else
                    {
                        // After an addition H shows whether adding the correction's low nibble
                        // carried out of bit 3. Example: 0x15 + 0x27 leaves 0x3C; the correction
                        // 0x06 gives 0x42 and H is set because 0xC + 6 > 0xF.
                        carryHalf = ((ofDAA & 0x0F) + (correctionFactor & 0x0F)) > 0x0F;
                        ofDAA = (byte)(ofDAA + correctionFactor);
                    }

                    AF.High = ofDAA;
                    // N is kept from the previous instruction so that a second DAA takes the same
                    // direction; every other flag is rebuilt.
                    flagsDAA &= FlagN; // Keep N flag only
                    if (cFlagSet) flagsDAA |= FlagC;
                    if (carryHalf) flagsDAA |= FlagH;
                    if ((ofDAA & 0x80) != 0) flagsDAA |= FlagS;
                    if (ofDAA == 0) flagsDAA |= FlagZ;
                    flagsDAA |= ParityTable[ofDAA];
                    flagsDAA |= (byte)(ofDAA & (FlagY | FlagX));

                    AF.Low = flagsDAA;
                    return 4;

                case 0x28: { offset = (sbyte)FetchByte(); if ((AF.Low & FlagZ) != 0) { PC = (ushort)(PC + offset); return 12; } return 7; }
                case 0x29: { Add16(ref HL, HL.Word); return 11; }      // ADD HL, HL
                case 0x2A: { ushort a = FetchWord(); HL.Low = ReadMemory(a); HL.High = ReadMemory((ushort)(a + 1)); return 16; } // LD HL, (nn)
                case 0x2B: { HL.Word--; return 6; }                    // DEC HL
                case 0x2C: { HL.Low = Inc8(HL.Low); return 4; }        // INC L
                case 0x2D: { HL.Low = Dec8(HL.Low); return 4; }        // DEC L
                case 0x2E: { HL.Low = FetchByte(); return 7; }         // LD L, n
                
                case 0x2F: // CPL
                    AF.High = (byte)~AF.High;
                    AF.Low |= (FlagH | FlagN);
                    // 0xD7 clears bits 5 and 3, so the next line can copy X and Y fresh from the
                    // new A. S, Z, PV and C are left untouched.
                    AF.Low &= 0xD7;
                    AF.Low |= (byte)(AF.High & (FlagY | FlagX));
                    return 4;

                case 0x30: { offset = (sbyte)FetchByte(); if ((AF.Low & FlagC) == 0) { PC = (ushort)(PC + offset); return 12; } return 7; }
                case 0x31: { SP = FetchWord(); return 10; }            // LD SP, nn
                case 0x32: { ushort a = FetchWord(); WriteMemory(a, AF.High); return 13; } // LD (nn), A
                case 0x33: { SP++; return 6; }                         // INC SP
                // Reads, changes and writes back the byte at (HL), so wait states are charged for
                // both accesses.
                case 0x34: { WriteMemory(HL.Word, Inc8(ReadMemory(HL.Word))); return 11; }
                case 0x35: { WriteMemory(HL.Word, Dec8(ReadMemory(HL.Word))); return 11; }
                case 0x36: { byte val = FetchByte(); WriteMemory(HL.Word, val); return 10; }
                
                case 0x37: // SCF
                    AF.Low |= FlagC;
                    // C is set and H and N are cleared; X and Y are ORed with A's bits, so any
                    // already set stay set.
                    AF.Low &= unchecked((byte)~(FlagH | FlagN));
                    AF.Low |= (byte)(AF.High & (FlagY | FlagX));
                    return 4;

                case 0x38: { offset = (sbyte)FetchByte(); if ((AF.Low & FlagC) != 0) { PC = (ushort)(PC + offset); return 12; } return 7; }
                case 0x39: { Add16(ref HL, SP); return 11; }           // ADD HL, SP
                case 0x3A: { ushort a = FetchWord(); AF.High = ReadMemory(a); return 13; } // LD A, (nn)
                case 0x3B: { SP--; return 6; }                         // DEC SP
                case 0x3C: { AF.High = Inc8(AF.High); return 4; }      // INC A
                case 0x3D: { AF.High = Dec8(AF.High); return 4; }      // DEC A
                case 0x3E: { AF.High = FetchByte(); return 7; }        // LD A, n
                
                case 0x3F: // CCF
                    bool existingCarry3F = (AF.Low & FlagC) != 0;
                    AF.Low ^= FlagC;
                    AF.Low &= unchecked((byte)~FlagN);
                    // H takes the carry value from before the flip. Example: with C set, CCF
                    // clears C and sets H.
                    if (existingCarry3F) AF.Low |= FlagH;
                    else AF.Low &= unchecked((byte)~FlagH);
                    AF.Low &= 0xD7;
                    AF.Low |= (byte)(AF.High & (FlagY | FlagX));
                    return 4;

                // --- 8-bit Register Loads ---
                case 0x40: return 4; case 0x41: BC.High = BC.Low; return 4; case 0x42: BC.High = DE.High; return 4; case 0x43: BC.High = DE.Low; return 4; case 0x44: BC.High = HL.High; return 4; case 0x45: BC.High = HL.Low; return 4; case 0x46: BC.High = ReadMemory(HL.Word); return 7; case 0x47: BC.High = AF.High; return 4;
                // In 0x40 to 0x7F, bits 3 to 5 of the opcode pick the destination and bits 0 to 2
                // the source, in the order B, C, D, E, H, L, (HL), A. Copying a register to itself
                // only returns 4.
                case 0x48: BC.Low = BC.High; return 4; case 0x49: return 4; case 0x4A: BC.Low = DE.High; return 4; case 0x4B: BC.Low = DE.Low; return 4; case 0x4C: BC.Low = HL.High; return 4; case 0x4D: BC.Low = HL.Low; return 4; case 0x4E: BC.Low = ReadMemory(HL.Word); return 7; case 0x4F: BC.Low = AF.High; return 4;
                case 0x50: DE.High = BC.High; return 4; case 0x51: DE.High = BC.Low; return 4; case 0x52: return 4; case 0x53: DE.High = DE.Low; return 4; case 0x54: DE.High = HL.High; return 4; case 0x55: DE.High = HL.Low; return 4; case 0x56: DE.High = ReadMemory(HL.Word); return 7; case 0x57: DE.High = AF.High; return 4;
                case 0x58: DE.Low = BC.High; return 4;  case 0x59: DE.Low = BC.Low; return 4; case 0x5A: DE.Low = DE.High; return 4; case 0x5B: return 4; case 0x5C: DE.Low = HL.High; return 4; case 0x5D: DE.Low = HL.Low; return 4; case 0x5E: DE.Low = ReadMemory(HL.Word); return 7; case 0x5F: DE.Low = AF.High; return 4;
                case 0x60: HL.High = BC.High; return 4; case 0x61: HL.High = BC.Low; return 4; case 0x62: HL.High = DE.High; return 4; case 0x63: HL.High = DE.Low; return 4; case 0x64: return 4; case 0x65: HL.High = HL.Low; return 4; case 0x66: HL.High = ReadMemory(HL.Word); return 7; case 0x67: HL.High = AF.High; return 4;
                case 0x68: HL.Low = BC.High; return 4; case 0x69: HL.Low = BC.Low; return 4; case 0x6A: HL.Low = DE.High; return 4; case 0x6B: HL.Low = DE.Low; return 4; case 0x6C: HL.Low = HL.High; return 4; case 0x6D: return 4; case 0x6E: HL.Low = ReadMemory(HL.Word); return 7; case 0x6F: HL.Low = AF.High; return 4;
                // The seven-T-state forms are the ones that write to (HL).
                case 0x70: WriteMemory(HL.Word, BC.High); return 7; case 0x71: WriteMemory(HL.Word, BC.Low); return 7; case 0x72: WriteMemory(HL.Word, DE.High); return 7; case 0x73: WriteMemory(HL.Word, DE.Low); return 7; case 0x74: WriteMemory(HL.Word, HL.High); return 7; case 0x75: WriteMemory(HL.Word, HL.Low); return 7;
                // HALT steps PC back onto itself, so each Step re-runs it for 4 T-states and
                // another R increment until an accepted interrupt returns past it, or until
                // InterruptRequested is set with IFF1 clear; the halt then ends and the flag is
                // cleared.
                case 0x76: _halted = !InterruptRequested; if (_halted) { PC--; return 4; } InterruptRequested = false; return 4;
                // LD (HL),A comes after HALT because HALT takes the slot of LD (HL),(HL).
                case 0x77: WriteMemory(HL.Word, AF.High); return 7; 
                // The forms that read (HL) cost 7 T-states, the register-only ones 4.
                case 0x78: AF.High = BC.High; return 4; case 0x79: AF.High = BC.Low; return 4; case 0x7A: AF.High = DE.High; return 4; case 0x7B: AF.High = DE.Low; return 4; case 0x7C: AF.High = HL.High; return 4; case 0x7D: AF.High = HL.Low; return 4; case 0x7E: AF.High = ReadMemory(HL.Word); return 7; case 0x7F: return 4;

                // --- 8-bit Arithmetic (ADD, ADC, SUB, SBC, AND, XOR, OR, CP) ---
                case 0x80: AddA(BC.High); return 4; case 0x81: AddA(BC.Low); return 4; case 0x82: AddA(DE.High); return 4; case 0x83: AddA(DE.Low); return 4; case 0x84: AddA(HL.High); return 4; case 0x85: AddA(HL.Low); return 4; case 0x86: AddA(ReadMemory(HL.Word)); return 7; case 0x87: AddA(AF.High); return 4;
                // The ADC group is split: 0x8E, 0x8F and ADC A,n (0xCE) follow on their own lines,
                // which a C# switch allows in any order.
                case 0x88: AdcA(BC.High); return 4; case 0x89: AdcA(BC.Low); return 4; case 0x8A: AdcA(DE.High); return 4; case 0x8B: AdcA(DE.Low); return 4; case 0x8C: AdcA(HL.High); return 4; case 0x8D: AdcA(HL.Low); return 4; 
                case 0x8F: AdcA(AF.High); return 4;
                case 0x8E: AdcA(ReadMemory(HL.Word)); return 7;
                case 0xCE: AdcA(FetchByte()); return 7;

                // The SUB forms pass isCompare: false, so A receives the difference.
                case 0x90: SubA(BC.High, isCompare: false); return 4; case 0x91: SubA(BC.Low, isCompare: false); return 4; case 0x92: SubA(DE.High, isCompare: false); return 4; case 0x93: SubA(DE.Low, isCompare: false); return 4; case 0x94: SubA(HL.High, isCompare: false); return 4; case 0x95: SubA(HL.Low, isCompare: false); return 4; case 0x96: SubA(ReadMemory(HL.Word), isCompare: false); return 7; case 0x97: SubA(AF.High, isCompare: false); return 4;
                case 0x98: SbcA(BC.High); return 4; case 0x99: SbcA(BC.Low); return 4; case 0x9A: SbcA(DE.High); return 4; case 0x9B: SbcA(DE.Low); return 4; case 0x9C: SbcA(HL.High); return 4; case 0x9D: SbcA(HL.Low); return 4; case 0x9E: SbcA(ReadMemory(HL.Word)); return 7; case 0x9F: SbcA(AF.High); return 4;

                case 0xA0: And(BC.High); return 4; case 0xA1: And(BC.Low); return 4; case 0xA2: And(DE.High); return 4; case 0xA3: And(DE.Low); return 4; case 0xA4: And(HL.High); return 4; case 0xA5: And(HL.Low); return 4; case 0xA6: And(ReadMemory(HL.Word)); return 7; case 0xA7: And(AF.High); return 4;
                // XOR A (0xAF) always leaves A = 0 with Z and PV set.
                case 0xA8: Xor(BC.High); return 4; case 0xA9: Xor(BC.Low); return 4; case 0xAA: Xor(DE.High); return 4; case 0xAB: Xor(DE.Low); return 4; case 0xAC: Xor(HL.High); return 4; case 0xAD: Xor(HL.Low); return 4; case 0xAE: Xor(ReadMemory(HL.Word)); return 7; case 0xAF: Xor(AF.High); return 4;

                case 0xB0: Or(BC.High); return 4; case 0xB1: Or(BC.Low); return 4; case 0xB2: Or(DE.High); return 4; case 0xB3: Or(DE.Low); return 4; case 0xB4: Or(HL.High); return 4; case 0xB5: Or(HL.Low); return 4; case 0xB6: Or(ReadMemory(HL.Word)); return 7; case 0xB7: Or(AF.High); return 4;
                // The CP forms run the same subtraction with isCompare: true, so only F changes.
                case 0xB8: SubA(BC.High, isCompare: true); return 4; case 0xB9: SubA(BC.Low, isCompare: true); return 4; case 0xBA: SubA(DE.High, isCompare: true); return 4; case 0xBB: SubA(DE.Low, isCompare: true); return 4; case 0xBC: SubA(HL.High, isCompare: true); return 4; case 0xBD: SubA(HL.Low, isCompare: true); return 4; case 0xBE: SubA(ReadMemory(HL.Word), isCompare: true); return 7; case 0xBF: SubA(AF.High, isCompare: true); return 4;

                // --- Flow Control: Returns & Jumps ---
                case 0xC0: if ((AF.Low & FlagZ) == 0) { PC = Pop(); return 11; } return 5;
                // Conditional returns cost 11 T-states when taken and 5 when not. PV clear and set
                // select PO and PE, and S clear and set select P and M.
                case 0xE0: if ((AF.Low & FlagPV) == 0) { PC = Pop(); return 11; } return 5;
                case 0xE8: if ((AF.Low & FlagPV) != 0) { PC = Pop(); return 11; } return 5;
                case 0xF0: if ((AF.Low & FlagS) == 0) { PC = Pop(); return 11; } return 5;
                case 0xF8: if ((AF.Low & FlagS) != 0) { PC = Pop(); return 11; } return 5;
                case 0xC1: BC.Word = Pop(); return 10;
                // Conditional absolute jumps always fetch their operand and cost 10 T-states,
                // taken or not.
                case 0xC2: { ushort a = FetchWord(); if ((AF.Low & FlagZ) == 0) PC = a; return 10; }
                case 0xCA: { ushort a = FetchWord(); if ((AF.Low & FlagZ) != 0) PC = a; return 10; }
                case 0xD2: { ushort a = FetchWord(); if ((AF.Low & FlagC) == 0) PC = a; return 10; }
                case 0xDA: { ushort a = FetchWord(); if ((AF.Low & FlagC) != 0) PC = a; return 10; }
                // The port address has A in the high byte and n in the low byte; for example, A =
                // 0x7F and n = 0xFE read port 0x7FFE. Flags are untouched.
                case 0xDB: { byte n = FetchByte(); ushort p = (ushort)((AF.High << 8) | n); AF.High = _ioBus.ReadPort(p); return 11; }
                case 0xE2: { ushort a = FetchWord(); if ((AF.Low & FlagPV) == 0) PC = a; return 10; }
                case 0xEA: { ushort a = FetchWord(); if ((AF.Low & FlagPV) != 0) PC = a; return 10; }
                case 0xF2: { ushort a = FetchWord(); if ((AF.Low & FlagS) == 0) PC = a; return 10; }
                case 0xFA: { ushort a = FetchWord(); if ((AF.Low & FlagS) != 0) PC = a; return 10; }
                case 0xC3: PC = FetchWord(); return 10;

                // --- CALLs ---
                case 0xC4: { ushort t = FetchWord(); if ((AF.Low & FlagZ) == 0) { Push(PC); PC = t; return 17; } return 10; }
                // CALL pushes the PC left after fetching the operand, so RET comes back to the
                // instruction after the call. Taken calls cost 17 T-states and skipped ones 10.
                case 0xCC: { ushort t = FetchWord(); if ((AF.Low & FlagZ) != 0) { Push(PC); PC = t; return 17; } return 10; }
                case 0xD4: { ushort t = FetchWord(); if ((AF.Low & FlagC) == 0) { Push(PC); PC = t; return 17; } return 10; }
                case 0xDC: { ushort t = FetchWord(); if ((AF.Low & FlagC) != 0) { Push(PC); PC = t; return 17; } return 10; }
                case 0xE4: { ushort t = FetchWord(); if ((AF.Low & FlagPV) == 0) { Push(PC); PC = t; return 17; } return 10; }
                case 0xEC: { ushort t = FetchWord(); if ((AF.Low & FlagPV) != 0) { Push(PC); PC = t; return 17; } return 10; }
                case 0xF4: { ushort t = FetchWord(); if ((AF.Low & FlagS) == 0) { Push(PC); PC = t; return 17; } return 10; }
                case 0xFC: { ushort t = FetchWord(); if ((AF.Low & FlagS) != 0) { Push(PC); PC = t; return 17; } return 10; }
                
                case 0xC5: Push(BC.Word); return 11;
                case 0xC6: AddA(FetchByte()); return 7;
                // RST pushes the address of the next instruction and jumps to a fixed vector; 0xFF
                // goes to 0x0038, the same target as an interrupt in mode 0 or 1.
                case 0xC7: Push(PC); PC = 0x0000; return 11;
                case 0xCF: Push(PC); PC = 0x0008; return 11;
                case 0xD7: Push(PC); PC = 0x0010; return 11;
                case 0xDF: Push(PC); PC = 0x0018; return 11;
                case 0xE7: Push(PC); PC = 0x0020; return 11;
                case 0xEF: Push(PC); PC = 0x0028; return 11;
                case 0xF7: Push(PC); PC = 0x0030; return 11;
                case 0xFF: Push(PC); PC = 0x0038; return 11;
                case 0xC8: if ((AF.Low & FlagZ) != 0) { PC = Pop(); return 11; } return 5;
                // RET costs 10 T-states unconditionally, one less than a taken conditional return.
                case 0xC9: PC = Pop(); return 10;
                case 0xCB: return ExecuteCBPrefix();
                case 0xCD: { ushort t = FetchWord(); Push(PC); PC = t; return 17; }
                case 0xD0: if ((AF.Low & FlagC) == 0) { PC = Pop(); return 11; } return 5;
                case 0xD1: DE.Word = Pop(); return 10;
                // As with IN A,(n), A supplies the high byte of the port address and is also the
                // byte written.
                case 0xD3: { byte n = FetchByte(); ushort p = (ushort)((AF.High << 8) | n); _ioBus.WritePort(p, AF.High); return 11; }
                case 0xD5: Push(DE.Word); return 11;
                case 0xD6: SubA(FetchByte(), isCompare: false); return 7;
                case 0xD8: if ((AF.Low & FlagC) != 0) { PC = Pop(); return 11; } return 5;
                case 0xD9: 
                {
                    // EXX swaps BC, DE and HL with their primed copies and leaves AF alone.
                    ushort t0 = BC.Word; BC.Word = BC_Prime.Word; BC_Prime.Word = t0;
                    ushort t1 = DE.Word; DE.Word = DE_Prime.Word; DE_Prime.Word = t1;
                    ushort t2 = HL.Word; HL.Word = HL_Prime.Word; HL_Prime.Word = t2;
                    return 4;
                }
                case 0xDD: return ExecuteDDPrefix();
                case 0xDE: SbcA(FetchByte()); return 7;
                case 0xE1: HL.Word = Pop(); return 10;
                // Reads both stack bytes before writing either, so HL and the top word of the
                // stack trade places; SP does not move.
                case 0xE3: { byte l = ReadMemory(SP); byte h = ReadMemory((ushort)(SP + 1)); WriteMemory(SP, HL.Low); WriteMemory((ushort)(SP + 1), HL.High); HL.Low = l; HL.High = h; return 19; }
                case 0xE5: Push(HL.Word); return 11;
                case 0xE6: And(FetchByte()); return 7;
                // PC takes HL itself; nothing is read from memory at HL.
                case 0xE9: PC = HL.Word; return 4;
                case 0xEB: { ushort t = DE.Word; DE.Word = HL.Word; HL.Word = t; return 4; }
                case 0xED: return ExecuteExtendedPrefix();
                case 0xEE: Xor(FetchByte()); return 7;
                // POP AF replaces the flags wholesale with whatever the stack holds.
                case 0xF1: AF.Word = Pop(); return 10;
                // DI clears both flip-flops immediately.
                case 0xF3: IFF1 = false; IFF2 = false; return 4;
                case 0xF5: Push(AF.Word); return 11;
                case 0xF6: Or(FetchByte()); return 7;
                case 0xF9: SP = HL.Word; return 6;
                // EI sets both flip-flops at once, so a RequestInterrupt made right after this
                // Step is accepted.
                case 0xFB: IFF1 = true; IFF2 = true; return 4;
                case 0xFD: return ExecuteFDPrefix();
                case 0xFE:
                default:
                    // CP n fetches its immediate operand and compares it with A, leaving A
                    // unchanged.
                    SubA(FetchByte(), isCompare: true); return 7;
            }
        }

        /// <summary>
        /// Runs the second byte of an 0xED instruction. A byte with no case throws, and the message
        /// shows PC - 1, the address of that second byte.
        /// </summary>
        private int ExecuteExtendedPrefix()
        {
            byte ed = FetchByte();
            switch (ed)
            {
                // OUT (C),r uses all of BC as the port address, so B goes on the high byte
                // whatever register is written.
                case 0x41: _ioBus.WritePort(BC.Word, BC.High); return 12;
                case 0x49: _ioBus.WritePort(BC.Word, BC.Low); return 12;
                case 0x61: _ioBus.WritePort(BC.Word, HL.High); return 12;
                case 0x69: _ioBus.WritePort(BC.Word, HL.Low); return 12;

                case 0x43: { ushort a = FetchWord(); WriteMemory(a, BC.Low); WriteMemory((ushort)(a + 1), BC.High); return 20; }
                case 0x44: { // NEG
                    // NEG computes 0 - A in int. C is set unless A was 0, and PV only when A was
                    // 0x80, which stays 0x80. Example: A = 0x01 gives 0xFF with S, H, N and C set.
                    int a = AF.High;
                    int res = 0 - a;
                    byte f = 0;
                    if ((res & 0x80) != 0) f |= FlagS;
                    if ((res & 0xFF) == 0) f |= FlagZ;
                    if ((0 - (a & 0x0F)) < 0) f |= FlagH;
                    if (a == 0x80) f |= FlagPV;
                    f |= FlagN;
                    if (a != 0) f |= FlagC;
                    f |= (byte)(res & (FlagY | FlagX));
                    AF.Low = f;
                    AF.High = (byte)res;
                    return 8;
                }
                case 0x47: I = AF.High; return 9;
                case 0x4B: { ushort a = FetchWord(); BC.Low = ReadMemory(a); BC.High = ReadMemory((ushort)(a + 1)); return 20; }
 
                // This form pops PC and leaves IFF1 and IFF2 as they are; 0xED 0x45 also copies
                // IFF2 back into IFF1.
                case 0x4D: PC = Pop(); return 14; // RETI
                // All 8 bits of A go into R, and Step then keeps bit 7 fixed while the low 7 bits
                // count.
                case 0x4F: R = AF.High; return 9;
                case 0x51: _ioBus.WritePort(BC.Word, DE.High); return 12;
                case 0x53: { ushort a = FetchWord(); WriteMemory(a, DE.Low); WriteMemory((ushort)(a + 1), DE.High); return 20; }
                // IM 0, IM 1 and IM 2 only record the mode; RequestInterrupt reads it when a
                // request is accepted.
                case 0x46: InterruptMode = 0; return 8;
                case 0x56: InterruptMode = 1; return 8;
                case 0x57: AF.High = I; byte f4 = (byte)(AF.Low & FlagC); if ((AF.High & 0x80) != 0) f4 |= FlagS; if (AF.High == 0) f4 |= FlagZ; if (IFF2) f4 |= FlagPV; f4 |= (byte)(AF.High & (FlagY | FlagX)); AF.Low = f4; return 9;
                // Each IN r,(C) variant only differs in where ReadPortWithFlags' byte is stored.
                case 0x58: DE.Low = ReadPortWithFlags(); return 12;
                case 0x59: _ioBus.WritePort(BC.Word, DE.Low); return 12;
                case 0x40: BC.High = ReadPortWithFlags(); return 12;
                case 0x48: BC.Low = ReadPortWithFlags(); return 12;
                case 0x50: DE.High = ReadPortWithFlags(); return 12;
                case 0x60: HL.High = ReadPortWithFlags(); return 12;
                case 0x68: HL.Low = ReadPortWithFlags(); return 12;
                case 0x5B: { ushort a = FetchWord(); DE.Low = ReadMemory(a); DE.High = ReadMemory((ushort)(a + 1)); return 20; }
                case 0x5E: InterruptMode = 2; return 8;
                case 0x5F: AF.High = R; byte f5 = (byte)(AF.Low & FlagC); if ((AF.High & 0x80) != 0) f5 |= FlagS; if (AF.High == 0) f5 |= FlagZ; if (IFF2) f5 |= FlagPV; f5 |= (byte)(AF.High & (FlagY | FlagX)); AF.Low = f5; return 9;
                case 0x67: // RRD
                    {
                        byte mem = ReadMemory(HL.Word);
                        byte a = AF.High;
                        byte a_low = (byte)(a & 0x0F);
                        byte mem_high = (byte)(mem >> 4);
                        byte mem_low = (byte)(mem & 0x0F);
                        // RRD rotates three nibbles right: A's low nibble goes into the high
                        // nibble of (HL), the old high nibble of (HL) moves down, and its old low
                        // nibble goes into A. Example: A = 0x12, (HL) = 0x34 gives (HL) = 0x23 and
                        // A = 0x14.
                        byte nm = (byte)((a_low << 4) | mem_high);
                        byte na = (byte)((a & 0xF0) | mem_low);
                        WriteMemory(HL.Word, nm);
                        AF.High = na;
                        byte f6 = (byte)(AF.Low & FlagC);
                        if ((na & 0x80) != 0) f6 |= FlagS;
                        if (na == 0) f6 |= FlagZ;
                        f6 |= ParityTable[na];
                        f6 |= (byte)(na & (FlagY | FlagX));
                        AF.Low = f6;
                        return 18;
                    }
                case 0x6F: // RLD
                    {
                        byte mem = ReadMemory(HL.Word);
                        byte a = AF.High;
                        byte a_low = (byte)(a & 0x0F);
                        byte mem_high = (byte)(mem >> 4);
                        byte mem_low = (byte)(mem & 0x0F);
                        // RLD rotates the other way. Example: A = 0x12, (HL) = 0x34 gives (HL) =
                        // 0x42 and A = 0x13. C is kept and H and N are cleared, as in RRD.
                        byte nm = (byte)((mem_low << 4) | a_low);
                        byte na = (byte)((a & 0xF0) | mem_high);
                        WriteMemory(HL.Word, nm);
                        AF.High = na;
                        byte f7 = (byte)(AF.Low & FlagC);
                        if ((na & 0x80) != 0) f7 |= FlagS;
                        if (na == 0) f7 |= FlagZ;
                        f7 |= ParityTable[na];
                        f7 |= (byte)(na & (FlagY | FlagX));
                        AF.Low = f7;
                        return 18;
                    }

                // --- 16-bit carry flags sequences ---
                case 0x42: SbcHl(BC.Word); return 15;
                // Copies IFF2 into IFF1 and returns, so the enable state saved when the interrupt
                // was accepted comes back.
                case 0x45: IFF1 = IFF2; PC = Pop(); return 14;
                case 0x52: SbcHl(DE.Word); return 15;
                case 0x62: SbcHl(HL.Word); return 15;
                case 0x72: SbcHl(SP); return 15;
                // Stores SP little-endian, with the low byte at nn and the high byte at nn + 1.
                case 0x73: { ushort a = FetchWord(); WriteMemory(a, (byte)SP); WriteMemory((ushort)(a + 1), (byte)(SP >> 8)); return 20; }
                case 0x78: AF.High = ReadPortWithFlags(); return 12;
                case 0x79: _ioBus.WritePort(BC.Word, AF.High); return 12;
                case 0x4A: Adc16(BC.Word); return 15;
                case 0x5A: Adc16(DE.Word); return 15;
                case 0x6A: Adc16(HL.Word); return 15;
                case 0x7A: Adc16(SP); return 15;
                // Reads the operand one byte at a time, which gives the same little-endian address
                // FetchWord would.
                case 0x7B: { byte l = FetchByte(); byte h = FetchByte(); ushort a = (ushort)((h << 8) | l); byte vL = ReadMemory(a); byte vH = ReadMemory((ushort)(a + 1)); SP = (ushort)((vH << 8) | vL); return 20; }

                // --- Block Memory Instructions ---
                case 0xA0: // LDI
                    {
                        byte val = ReadMemory(HL.Word);
                        WriteMemory(DE.Word, val);
                        HL.Word++; DE.Word++; BC.Word--;
                        // Keeps S, Z and C and clears H, N, PV, X and Y before PV is set again
                        // from BC.
                        AF.Low &= 0b11000001;
                        if (BC.Word != 0) AF.Low |= FlagPV;
                        // X is bit 3 of A + byte copied and Y is bit 1 of that sum moved up to bit
                        // 5. Example: A = 0x00 and byte 0x0A give 0x0A, which sets both X and Y.
                        byte n = (byte)(AF.High + val);
                        AF.Low |= (byte)(n & 0x08);
                        if ((n & 0x02) != 0) AF.Low |= FlagY;
                        return 16;
                    }
                case 0xA2: // INI
                    {
                        // Reads port BC while B still holds the count, then stores the byte at HL.
                        // N is set, Z shows whether B reached 0, and other flags are kept.
                        byte val = _ioBus.ReadPort(BC.Word);
                        WriteMemory(HL.Word, val);
                        BC.High--; HL.Word += 1; AF.Low |= FlagN;
                        if (BC.High == 0) AF.Low |= FlagZ; else AF.Low &= 0b10111111;
                        return 16;
                    }
                case 0xB2: // INIR
                    {
                        byte val = _ioBus.ReadPort(BC.Word);
                        WriteMemory(HL.Word, val);
                        BC.High--; HL.Word += 1; AF.Low |= FlagN;
                        // While B is not 0, PC moves back over the two-byte ED B2 instruction so
                        // the next Step runs it again; each repeat costs 21 T-states and one R
                        // increment.
                        if (BC.High != 0) { AF.Low &= 0b10111111; PC -= 2; return 21; }
                        AF.Low |= FlagZ; return 16;
                    }
                case 0xA3: // OUTI
                    {
                        byte val = ReadMemory(HL.Word);
                        // B is decremented before the write, so the port's high byte is the new
                        // count. Example: B = 0x03, C = 0x10 outputs to port 0x0210.
                        BC.High--;
                        _ioBus.WritePort(BC.Word, val);
                        HL.Word += 1; AF.Low |= FlagN;
                        if (BC.High == 0) AF.Low |= FlagZ; else AF.Low &= 0b10111111;
                        return 16;
                    }
                case 0xB3: // OTIR
                    {
                        byte val = ReadMemory(HL.Word);
                        BC.High--;
                        _ioBus.WritePort(BC.Word, val);
                        HL.Word += 1; AF.Low |= FlagN;
                        if (BC.High != 0) { AF.Low &= 0b10111111; PC -= 2; return 21; }
                        AF.Low |= FlagZ; return 16;
                    }
                case 0xB0: // LDIR
                    {
                        byte val = ReadMemory(HL.Word);
                        WriteMemory(DE.Word, val);
                        // BC is decremented after each copy, so BC = 0 on entry wraps to 0xFFFF
                        // and 65536 bytes are copied.
                        HL.Word++; DE.Word++; BC.Word--;
                        AF.Low &= 0b11000001;
                        // A repeating step moves PC back two bytes and costs 21; the final step,
                        // with BC now 0, costs 16 and leaves PV clear.
                        if (BC.Word != 0) { AF.Low |= FlagPV; PC -= 2; byte n = (byte)(AF.High + val); AF.Low |= (byte)(n & 0x08); if ((n & 0x02) != 0) AF.Low |= FlagY; return 21; }
                        byte n2 = (byte)(AF.High + val); AF.Low |= (byte)(n2 & 0x08); if ((n2 & 0x02) != 0) AF.Low |= FlagY; return 16;
                    }
                case 0xA1: // CPI
                    {
                        byte val = ReadMemory(HL.Word);
                        byte r = (byte)(AF.High - val);
                        HL.Word++; BC.Word--;
                        // C is kept and N set. PV means BC is still not 0, H is the borrow out of
                        // bit 3 read from bit 4 of A ^ byte ^ result, and Z means A equalled the
                        // byte.
                        byte f = (byte)(AF.Low & FlagC); f |= FlagN; if (BC.Word != 0) f |= FlagPV; if (((AF.High ^ val ^ r) & FlagH) != 0) f |= FlagH; if (r == 0) f |= FlagZ; if ((r & 0x80) != 0) f |= FlagS;
                        // X and Y come from A - byte - H, with bit 1 of that value moved up to bit
                        // 5 as in LDI.
                        byte n = (byte)(AF.High - val - ((f & FlagH) != 0 ? 1 : 0)); f |= (byte)(n & 0x08); if ((n & 0x02) != 0) f |= FlagY;
                        AF.Low = f;
                        return 16;
                    }
                case 0xB1: // CPIR
                    {
                        byte val = ReadMemory(HL.Word);
                        byte r = (byte)(AF.High - val);
                        HL.Word++; BC.Word--;
                        byte f = (byte)(AF.Low & FlagC); f |= FlagN; if (BC.Word != 0) f |= FlagPV; if (((AF.High ^ val ^ r) & FlagH) != 0) f |= FlagH; if (r == 0) f |= FlagZ; if ((r & 0x80) != 0) f |= FlagS;
                        byte n = (byte)(AF.High - val - ((f & FlagH) != 0 ? 1 : 0)); f |= (byte)(n & 0x08); if ((n & 0x02) != 0) f |= FlagY;
                        AF.Low = f;
                        // CPIR stops when BC reaches 0 or a match is found, whichever comes first;
                        // otherwise it repeats for 21 T-states.
                        if (BC.Word != 0 && r != 0) { PC -= 2; return 21; }
                        return 16;
                    }
                case 0xA8: // LDD
                    {
                        byte val = ReadMemory(HL.Word);
                        // LDD follows LDI, with HL and DE counting down.
                        WriteMemory(DE.Word, val); HL.Word--; DE.Word--; BC.Word--;
                        AF.Low &= 0b11000001; if (BC.Word != 0) AF.Low |= FlagPV;
                        byte n = (byte)(AF.High + val); AF.Low |= (byte)(n & 0x08); if ((n & 0x02) != 0) AF.Low |= FlagY;
                        return 16;
                    }
                case 0xA9: // CPD
                    {
                        byte val = ReadMemory(HL.Word);
                        // CPD follows CPI, with HL counting down.
                        byte r = (byte)(AF.High - val); HL.Word--; BC.Word--;
                        byte f = (byte)(AF.Low & FlagC); f |= FlagN; if (BC.Word != 0) f |= FlagPV; if (((AF.High ^ val ^ r) & FlagH) != 0) f |= FlagH; if (r == 0) f |= FlagZ; if ((r & 0x80) != 0) f |= FlagS;
                        byte n = (byte)(AF.High - val - ((f & FlagH) != 0 ? 1 : 0)); f |= (byte)(n & 0x08); if ((n & 0x02) != 0) f |= FlagY;
                        AF.Low = f; return 16;
                    }
                case 0xAB: // OUTD
                    {
                        // OUTD follows OUTI, with HL counting down; B is still decremented before
                        // the port write.
                        byte val = ReadMemory(HL.Word); BC.High--; _ioBus.WritePort(BC.Word, val); HL.Word--; AF.Low |= FlagN;
                        if (BC.High == 0) AF.Low |= FlagZ; else AF.Low &= 0b10111111;
                        return 16;
                    }
                // IND, INDR and OTDR are INI, INIR and OTIR with HL counting down.
                case 0xAA: // IND
                    {
                        byte val = _ioBus.ReadPort(BC.Word); WriteMemory(HL.Word, val); BC.High--; HL.Word--; AF.Low |= FlagN;
                        if (BC.High == 0) AF.Low |= FlagZ; else AF.Low &= 0b10111111;
                        return 16;
                    }
                case 0xBA: // INDR
                    {
                        byte val = _ioBus.ReadPort(BC.Word); WriteMemory(HL.Word, val); BC.High--; HL.Word--; AF.Low |= FlagN;
                        // Like INIR, INDR repeats the instruction by moving PC back two bytes
                        // while B is not 0.
                        if (BC.High != 0) { AF.Low &= 0b10111111; PC -= 2; return 21; }
                        AF.Low |= FlagZ; return 16;
                    }
                case 0xBB: // OTDR
                    {
                        // OTDR follows OTIR: B is decremented before each write and HL counts
                        // down.
                        byte val = ReadMemory(HL.Word); BC.High--; _ioBus.WritePort(BC.Word, val); HL.Word--; AF.Low |= FlagN;
                        if (BC.High != 0) { AF.Low &= 0b10111111; PC -= 2; return 21; }
                        AF.Low |= FlagZ; return 16;
                    }
                case 0xB9: // CPDR
                    {
                        byte val = ReadMemory(HL.Word);
                        byte r = (byte)(AF.High - val); HL.Word--; BC.Word--;
                        byte f = (byte)(AF.Low & FlagC); f |= FlagN; if (BC.Word != 0) f |= FlagPV; if (((AF.High ^ val ^ r) & FlagH) != 0) f |= FlagH; if (r == 0) f |= FlagZ; if ((r & 0x80) != 0) f |= FlagS;
                        byte n = (byte)(AF.High - val - ((f & FlagH) != 0 ? 1 : 0)); f |= (byte)(n & 0x08); if ((n & 0x02) != 0) f |= FlagY;
                        // CPDR stops on BC reaching 0 or on a match, like CPIR.
                        AF.Low = f; if (BC.Word != 0 && r != 0) { PC -= 2; return 21; }
                        return 16;
                    }
                case 0xB8: // LDDR
                    {
                        byte val = ReadMemory(HL.Word);
                        WriteMemory(DE.Word, val); HL.Word--; DE.Word--; BC.Word--;
                        AF.Low &= 0b11000001;
                        // LDDR repeats like LDIR, copying downward from HL to DE.
                        if (BC.Word != 0) { AF.Low |= FlagPV; PC -= 2; byte n = (byte)(AF.High + val); AF.Low |= (byte)(n & 0x08); if ((n & 0x02) != 0) AF.Low |= FlagY; return 21; }
                        byte n2 = (byte)(AF.High + val); AF.Low |= (byte)(n2 & 0x08); if ((n2 & 0x02) != 0) AF.Low |= FlagY; return 16;
                    }
                default:
                    throw new NotImplementedException($"Extended ED Opcode 0x{ed:X2} at PC 0x{PC - 1:X4} is not implemented.");
            }
        }

        /// <summary>
        /// Splits the byte after 0xCB into an operation group (bits 6 to 7), a bit number or shift
        /// type (bits 3 to 5) and an operand (bits 0 to 2, in the order B, C, D, E, H, L, (HL), A).
        /// It reads the operand, changes it, and writes it back to the same place.
        /// </summary>
        private int ExecuteCBPrefix()
        {
            byte cb = FetchByte();
            int category = cb >> 6;
            int bitNum = (cb >> 3) & 0b111;
            int regIdx = cb & 0b111;
            byte mask = (byte)(1 << bitNum);
            byte val = 0;

            switch (regIdx) {
                case 0: val = BC.High; break; case 1: val = BC.Low; break; case 2: val = DE.High; break; case 3: val = DE.Low; break; case 4: val = HL.High; break; case 5: val = HL.Low; break; case 6: val = ReadMemory(HL.Word); break; case 7: val = AF.High; break;
            }

            switch (category) {
                case 0:
                    // Group 0 reuses the bit-number field as the shift type passed to
                    // PerformShift.
                    int shiftType = (cb >> 3) & 0b111;
                    val = PerformShift(shiftType, val);
                    break;
                case 1:
                    // BIT keeps only C, sets H and clears N. Z and PV are both set when the tested
                    // bit is 0; S is set only for bit 7 when that bit is 1. Example: BIT 7,A with
                    // A = 0x80 leaves Z clear and S set.
                    AF.Low &= FlagC; AF.Low |= FlagH;
                    if ((val & mask) == 0) AF.Low |= FlagZ | FlagPV;
                    else if (bitNum == 7) AF.Low |= FlagS;
                    // For BIT n,(HL) the X and Y bits come from H rather than from the byte
                    // tested.
                    byte targetVal = (regIdx == 6) ? HL.High : val;
                    AF.Low |= (byte)(targetVal & (FlagY | FlagX));
                    if (regIdx != 6) return 8;
                    return 12;
                // RES and SET change one bit and leave F alone.
                case 2: val &= (byte)~mask; break;
                case 3: val |= mask; break;
                default: throw new Exception("Invalid CB operation.");
            }

            switch (regIdx) {
                case 0: BC.High = val; break; case 1: BC.Low = val; break; case 2: DE.High = val; break; case 3: DE.Low = val; break; case 4: HL.High = val; break; case 5: HL.Low = val; break; case 6: WriteMemory(HL.Word, val); break; case 7: AF.High = val; break;
            }
            // Register forms cost 8 T-states; read-modify-write forms on (HL) cost 15, while BIT
            // n,(HL) returns 12 above.
            if (regIdx != 6) return 8;
            return 15;
        }

        /// <summary>
        /// Runs the byte after 0xDD with IX in place of HL. (IX+d) forms add a signed displacement
        /// that wraps within 16 bits. Example: IX = 0x0005 and d = 0xFB (-5) address 0x0000.
        /// </summary>
        private int ExecuteDDPrefix()
        {
            byte dd = FetchByte();
            switch (dd)
            {
                case 0x09: Add16(ref IX, BC.Word); return 15;
                case 0x19: Add16(ref IX, DE.Word); return 15;
                case 0x29: Add16(ref IX, IX.Word); return 15;
                case 0x39: Add16(ref IX, SP); return 15;
                // Assembles the immediate from two FetchByte calls, low byte first, as FetchWord
                // does.
                case 0x21: { byte l = FetchByte(), h = FetchByte(); IX.Word = (ushort)((h << 8) | l); return 14; }
                case 0x22: { byte l = FetchByte(), h = FetchByte(); ushort a = (ushort)((h << 8) | l); WriteMemory(a, IX.Low); WriteMemory((ushort)(a + 1), IX.High); return 20; }
                case 0x23: IX.Word++; return 10;
                case 0x24: IX.High = Inc8(IX.High); return 8;
                case 0x25: IX.High = Dec8(IX.High); return 8;
                case 0x26: IX.High = FetchByte(); return 11;
                case 0x2A: { byte l = FetchByte(), h = FetchByte(); ushort a = (ushort)((h << 8) | l); IX.Low = ReadMemory(a); IX.High = ReadMemory((ushort)(a + 1)); return 20; }
                case 0x2B: IX.Word--; return 10;
                case 0x2C: IX.Low = Inc8(IX.Low); return 8;
                case 0x2D: IX.Low = Dec8(IX.Low); return 8;
                case 0x2E: IX.Low = FetchByte(); return 11;
                // The displacement is fetched before the address is formed, and the byte is read
                // and written back at the same address.
                case 0x34: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, Inc8(ReadMemory(a))); return 23; }
                case 0x35: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, Dec8(ReadMemory(a))); return 23; }
                // The displacement comes before the immediate, so the two FetchByte calls must
                // stay in this order.
                case 0x36: { sbyte off = (sbyte)FetchByte(); byte val = FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, val); return 19; }
                case 0x46: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); BC.High = ReadMemory(a); return 19; }
                case 0x4E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); BC.Low = ReadMemory(a); return 19; }
                case 0x56: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); DE.High = ReadMemory(a); return 19; }
                case 0x5E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); DE.Low = ReadMemory(a); return 19; }
                case 0x66: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); HL.High = ReadMemory(a); return 19; }
                // These IX.High and IX.Low forms take the slots of H and L in the unprefixed load
                // table.
                case 0x67: IX.High = AF.High; return 8;
                case 0x6E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); HL.Low = ReadMemory(a); return 19; }
                case 0x6F: IX.Low = AF.High; return 8;
                case 0x70: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, BC.High); return 19; }
                case 0x71: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, BC.Low); return 19; }
                case 0x72: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, DE.High); return 19; }
                case 0x73: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, DE.Low); return 19; }
                case 0x74: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, HL.High); return 19; }
                case 0x75: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, HL.Low); return 19; }
                case 0x77: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); WriteMemory(a, AF.High); return 19; }
                case 0x7C: AF.High = IX.High; return 8;
                case 0x7D: AF.High = IX.Low; return 8;
                case 0x7E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); AF.High = ReadMemory(a); return 19; }
                case 0x84: AddA(IX.High); return 8;
                case 0x85: AddA(IX.Low); return 8;
                case 0x86: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); AddA(ReadMemory(a)); return 19; }
                case 0x8E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); AdcA(ReadMemory(a)); return 19; }
                case 0x9E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); SbcA(ReadMemory(a)); return 19; }
                case 0xA6: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); And(ReadMemory(a)); return 19; }
                case 0xAE: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); Xor(ReadMemory(a)); return 19; }
                case 0x8C: AdcA(IX.High); return 8;
                case 0x8D: AdcA(IX.Low); return 8;
                case 0x94: SubA(IX.High, isCompare: false); return 8;
                case 0x95: SubA(IX.Low, isCompare: false); return 8;
                case 0x9C: SbcA(IX.High); return 8;
                case 0x9D: SbcA(IX.Low); return 8;
                case 0xA4: And(IX.High); return 8;
                case 0xA5: And(IX.Low); return 8;
                case 0xAC: Xor(IX.High); return 8;
                case 0xAD: Xor(IX.Low); return 8;
                case 0xB4: Or(IX.High); return 8;
                case 0xB5: Or(IX.Low); return 8;
                case 0xBC: SubA(IX.High, isCompare: true); return 8;
                case 0xBD: SubA(IX.Low, isCompare: true); return 8;
                case 0x44: BC.High = IX.High; return 8;
                case 0x45: BC.High = IX.Low; return 8;
                case 0x4C: BC.Low = IX.High; return 8;
                case 0x4D: BC.Low = IX.Low; return 8;
                case 0x54: DE.High = IX.High; return 8;
                case 0x55: DE.High = IX.Low; return 8;
                case 0x5C: DE.Low = IX.High; return 8;
                case 0x5D: DE.Low = IX.Low; return 8;
                case 0x60: IX.High = BC.High; return 8;
                case 0x61: IX.High = BC.Low; return 8;
                case 0x62: IX.High = DE.High; return 8;
                case 0x63: IX.High = DE.Low; return 8;
                case 0x64: return 8;
                case 0x65: IX.High = IX.Low; return 8;
                case 0x68: IX.Low = BC.High; return 8;
                case 0x69: IX.Low = BC.Low; return 8;
                case 0x6A: IX.Low = DE.High; return 8;
                case 0x6B: IX.Low = DE.Low; return 8;
                case 0x6C: IX.Low = IX.High; return 8;
                case 0x6D: return 8;
                case 0x96: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); SubA(ReadMemory(a), isCompare: false); return 19; }
                case 0xB6: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); Or(ReadMemory(a)); return 19; }
                case 0xBE: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IX.Word + off); SubA(ReadMemory(a), isCompare: true); return 19; }
                case 0xCB: // DDCB Displacement then Opcode
                {
                    // In a DDCB instruction the displacement comes before the operation byte, so
                    // both are fetched before the operand is read from IX+d.
                    sbyte disp = (sbyte)FetchByte();
                    byte op = FetchByte();
                    ushort a = (ushort)(IX.Word + disp);
                    byte val = ReadMemory(a);
                    int cat = op >> 6;
                    int bit = (op >> 3) & 7;
                    byte mask = (byte)(1 << bit);
                    int reg = op & 7;
                    switch (cat)
                    {
                        case 0:
                            int shift = (op >> 3) & 7;
                            val = PerformShift(shift, val);
                            WriteMemory(a, val);
                            // Shift results are always written back to memory, and the same value
                            // is copied into the register chosen by the low three bits unless
                            // those bits are 6. Example: DD CB 05 00 rotates (IX+5) left and also
                            // loads the result into B.
                            if (reg != 6) { switch (reg) { case 0: BC.High = val; break; case 1: BC.Low = val; break; case 2: DE.High = val; break; case 3: DE.Low = val; break; case 4: HL.High = val; break; case 5: HL.Low = val; break; case 7: AF.High = val; break; } }
                            return 23;
                        case 1:
                            // BIT on (IX+d) sets S, Z, H and PV as the plain CB form does, but
                            // leaves X and Y clear, and costs 20 T-states.
                            AF.Low &= FlagC; AF.Low |= FlagH;
                            if ((val & mask) == 0) AF.Low |= FlagZ | FlagPV;
                            else if (bit == 7) AF.Low |= FlagS;
                            return 20;
                        // RES and SET on (IX+d) write only to memory; the register bits are
                        // ignored.
                        case 2: val &= (byte)~mask; WriteMemory(a, val); return 23;
                        case 3: val |= mask; WriteMemory(a, val); return 23;
                        default: throw new Exception("Invalid bitwise operation.");
                    }
                }
                case 0xE1: // POP IX
                    {
                        // POP IX and PUSH IX below inline the same byte order as Pop and Push.
                        byte l = ReadMemory(SP); SP++;
                        byte h = ReadMemory(SP); SP++;
                        IX.Word = (ushort)((h << 8) | l);
                        return 14;
                    }
                case 0xE3: // EX (SP), IX
                    {
                        byte l = ReadMemory(SP);
                        byte h = ReadMemory((ushort)(SP + 1));
                        WriteMemory(SP, IX.Low);
                        WriteMemory((ushort)(SP + 1), IX.High);
                        IX.Low = l;
                        IX.High = h;
                        return 23;
                    }
                case 0xE5: // PUSH IX
                    {
                        SP--; WriteMemory(SP, IX.High);
                        SP--; WriteMemory(SP, IX.Low);
                        return 15;
                    }
                case 0xE9: // JP (IX)
                    PC = IX.Word;
                    return 8;
                case 0xF9: // LD SP, IX
                    SP = IX.Word;
                    return 10;
                default:
                    // Any other byte runs as the unprefixed opcode with 4 more T-states, so it
                    // keeps using HL rather than IX. Example: DD 00 runs NOP and returns 8, and a
                    // second 0xDD nests another DD dispatch.
                    return ExecuteOpcode(dd) + 4;
            }
        }

        /// <summary>
        /// Mirrors ExecuteDDPrefix with IY in place of IX, including the (IY+d) addressing, the
        /// FDCB layout and the 4-T-state fallback to the unprefixed opcode.
        /// </summary>
        private int ExecuteFDPrefix()
        {
            byte fd = FetchByte();
            switch (fd)
            {
                case 0x09: Add16(ref IY, BC.Word); return 15;
                case 0x19: Add16(ref IY, DE.Word); return 15;
                // Uses FetchWord here; it reads the same two bytes in the same low-then-high order
                // as the byte-by-byte DD version.
                case 0x21: IY.Word = FetchWord(); return 14;
                case 0x22: { byte l = FetchByte(), h = FetchByte(); ushort a = (ushort)((h << 8) | l); WriteMemory(a, IY.Low); WriteMemory((ushort)(a + 1), IY.High); return 20; }
                case 0x23: IY.Word++; return 10;
                case 0x24: IY.High = Inc8(IY.High); return 8;
                case 0x25: IY.High = Dec8(IY.High); return 8;
                case 0x26: IY.High = FetchByte(); return 11;
                case 0x29: Add16(ref IY, IY.Word); return 15;
                case 0x2A: { byte l = FetchByte(), h = FetchByte(); ushort a = (ushort)((h << 8) | l); IY.Low = ReadMemory(a); IY.High = ReadMemory((ushort)(a + 1)); return 20; }
                case 0x2B: IY.Word--; return 10;
                case 0x2C: IY.Low = Inc8(IY.Low); return 8;
                case 0x2D: IY.Low = Dec8(IY.Low); return 8;
                case 0x2E: IY.Low = FetchByte(); return 11;
                case 0x34: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, Inc8(ReadMemory(a))); return 23; }
                case 0x35: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, Dec8(ReadMemory(a))); return 23; }
                case 0x36: { sbyte off = (sbyte)FetchByte(); byte val = FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, val); return 19; }
                case 0x39: Add16(ref IY, SP); return 15;
                case 0x46: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); BC.High = ReadMemory(a); return 19; }
                case 0x4E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); BC.Low = ReadMemory(a); return 19; }
                case 0x56: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); DE.High = ReadMemory(a); return 19; }
                case 0x5E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); DE.Low = ReadMemory(a); return 19; }
                case 0x66: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); HL.High = ReadMemory(a); return 19; }
                case 0x6E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); HL.Low = ReadMemory(a); return 19; }
                case 0x70: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, BC.High); return 19; }
                case 0x71: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, BC.Low); return 19; }
                case 0x72: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, DE.High); return 19; }
                case 0x73: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, DE.Low); return 19; }
                case 0x74: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, HL.High); return 19; }
                case 0x75: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, HL.Low); return 19; }
                case 0x77: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); WriteMemory(a, AF.High); return 19; }
                case 0x7E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); AF.High = ReadMemory(a); return 19; }
                case 0x84: AddA(IY.High); return 8;
                case 0x85: AddA(IY.Low); return 8;
                case 0x86: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); AddA(ReadMemory(a)); return 19; }
                case 0x8E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); AdcA(ReadMemory(a)); return 19; }
                case 0x9E: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); SbcA(ReadMemory(a)); return 19; }
                case 0xA6: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); And(ReadMemory(a)); return 19; }
                case 0xAE: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); Xor(ReadMemory(a)); return 19; }
                case 0x8C: AdcA(IY.High); return 8;
                case 0x8D: AdcA(IY.Low); return 8;
                case 0x94: SubA(IY.High, isCompare: false); return 8;
                case 0x95: SubA(IY.Low, isCompare: false); return 8;
                case 0x9C: SbcA(IY.High); return 8;
                case 0x9D: SbcA(IY.Low); return 8;
                case 0xA4: And(IY.High); return 8;
                case 0xA5: And(IY.Low); return 8;
                case 0xAC: Xor(IY.High); return 8;
                case 0xAD: Xor(IY.Low); return 8;
                case 0xB4: Or(IY.High); return 8;
                case 0xB5: Or(IY.Low); return 8;
                case 0xBC: SubA(IY.High, isCompare: true); return 8;
                case 0xBD: SubA(IY.Low, isCompare: true); return 8;
                case 0x44: BC.High = IY.High; return 8;
                case 0x45: BC.High = IY.Low; return 8;
                case 0x4C: BC.Low = IY.High; return 8;
                case 0x4D: BC.Low = IY.Low; return 8;
                case 0x54: DE.High = IY.High; return 8;
                case 0x55: DE.High = IY.Low; return 8;
                case 0x5C: DE.Low = IY.High; return 8;
                case 0x5D: DE.Low = IY.Low; return 8;
                case 0x60: IY.High = BC.High; return 8;
                case 0x61: IY.High = BC.Low; return 8;
                case 0x62: IY.High = DE.High; return 8;
                case 0x63: IY.High = DE.Low; return 8;
                case 0x64: return 8;
                case 0x65: IY.High = IY.Low; return 8;
                case 0x67: IY.High = AF.High; return 8;
                case 0x6F: IY.Low = AF.High; return 8;
                case 0x7C: AF.High = IY.High; return 8;
                case 0x7D: AF.High = IY.Low; return 8;
                case 0x68: IY.Low = BC.High; return 8;
                case 0x69: IY.Low = BC.Low; return 8;
                case 0x6A: IY.Low = DE.High; return 8;
                case 0x6B: IY.Low = DE.Low; return 8;
                case 0x6C: IY.Low = IY.High; return 8;
                case 0x6D: return 8;
                case 0x96: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); SubA(ReadMemory(a), isCompare: false); return 19; }
                case 0xB6: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); Or(ReadMemory(a)); return 19; }
                case 0xBE: { sbyte off = (sbyte)FetchByte(); ushort a = (ushort)(IY.Word + off); SubA(ReadMemory(a), isCompare: true); return 19; }
                case 0xCB: // FDCB
                {
                    // As in DDCB, the displacement comes before the operation byte.
                    sbyte disp = (sbyte)FetchByte();
                    byte op = FetchByte();
                    ushort a = (ushort)(IY.Word + disp);
                    byte val = ReadMemory(a);
                    int cat = op >> 6;
                    int bit = (op >> 3) & 7;
                    byte mask = (byte)(1 << bit);
                    int reg = op & 7;
                    switch (cat)
                    {
                        case 0:
                            int shift = (op >> 3) & 7;
                            val = PerformShift(shift, val);
                            WriteMemory(a, val);
                            // Shift results go back to memory and are also copied into the
                            // register chosen by the low three bits unless those bits are 6.
                            if (reg != 6) { switch (reg) { case 0: BC.High = val; break; case 1: BC.Low = val; break; case 2: DE.High = val; break; case 3: DE.Low = val; break; case 4: HL.High = val; break; case 5: HL.Low = val; break; case 7: AF.High = val; break; } }
                            return 23;
                        case 1:
                            AF.Low &= FlagC; AF.Low |= FlagH;
                            if ((val & mask) == 0) AF.Low |= FlagZ | FlagPV;
                            else if (bit == 7) AF.Low |= FlagS;
                            return 20;
                        case 2: val &= (byte)~mask; WriteMemory(a, val); return 23;
                        case 3: val |= mask; WriteMemory(a, val); return 23;
                        default: throw new Exception("Invalid bitwise operation.");
                    }
                }
                // Pops into IY low byte first, then high byte, each read charging its own wait
                // state.
                case 0xE1: IY.Low = ReadMemory(SP); SP++; IY.High = ReadMemory(SP); SP++; return 14;
                case 0xE3: { byte l = ReadMemory(SP); byte h = ReadMemory((ushort)(SP + 1)); WriteMemory(SP, IY.Low); WriteMemory((ushort)(SP + 1), IY.High); IY.Low = l; IY.High = h; return 23; }
                case 0xE5: SP--; WriteMemory(SP, IY.High); SP--; WriteMemory(SP, IY.Low); return 15;
                case 0xE9: PC = IY.Word; return 8;
                case 0xF9: SP = IY.Word; return 10;
                default:
                    // Bytes without their own case run as unprefixed opcodes costing 4 more
                    // T-states, still working on HL.
                    return ExecuteOpcode(fd) + 4;
            }
        }
    }
}
