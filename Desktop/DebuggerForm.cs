/*
 * Shows a live debugging view of a Z80-based machine: register values, a 320-byte hex dump, five
 * stack words, eight instructions disassembled from PC, frame statistics and the sound chip's
 * registers. UpdateDisplay is the central refresh path. It fills the register labels, then calls
 * the memory, stack and disassembly builders, each of which reads through the shared SmsMemoryBus
 * and rebuilds its control from scratch. Refreshes come from the timer tick, the Step and Run
 * buttons, and edits to the memory start box, whose TextChanged event is routed to the refresh
 * handler. Run/Stop and the breakpoint go through the main form, while Step calls the CPU
 * directly. The constructor must store the CPU, bus and main form before setting the start address
 * text, because that assignment raises TextChanged and so reads all three.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Core.Cpu;
using Core.Memory;

namespace Desktop
{
    /// <summary>
    /// Window with no separate designer file. Its layout is built in InitializeComponent at the end
    /// of the class. Beyond the three references passed to the constructor, it keeps no emulator
    /// state of its own. Every readout is recomputed from the CPU, the bus and the main form on
    /// each refresh.
    /// </summary>
    public class DebuggerForm : Form
    {
        /// <summary>
        /// Processor read on every refresh for registers, flags, interrupt state and T-states.
        /// btnStep_Click also advances it by one instruction.
        /// </summary>
        private readonly Z80 _cpu;
        /// <summary>
        /// Bus through which every byte shown in the hex dump, the stack list and the disassembly
        /// is read. None of the views write through it.
        /// </summary>
        private readonly SmsMemoryBus _memoryBus;
        /// <summary>
        /// Main window of the program. It supplies the run state, start and stop, the breakpoint,
        /// frame statistics and the machine whose audio processor is read.
        /// </summary>
        private readonly WelranoForm1 _mainForm;

        /// <summary>
        /// Designer container. The UI timer is created with it, so disposing this container in
        /// Dispose also releases the timer and ends its ticks.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Label lblAF;
        private Label lblBC;
        private Label lblDE;
        private Label lblHL;
        private Label lblPC;
        private Label lblSP;
        private Label lblFlags;
        private Label lblTStates;
        private TextBox txtMemoryStart;
        private Button btnRefreshMemory;
        /// <summary>
        /// Hex dump output, replaced as a whole on each refresh. It shows an error message instead
        /// when the start address box doesn't parse.
        /// </summary>
        private RichTextBox txtMemoryView;
        /// <summary>
        /// Stack readout, cleared and refilled on each refresh with up to five words taken from SP
        /// upward.
        /// </summary>
        private ListBox lstStack;
        /// <summary>
        /// Receives eight lines of the form "ADDR: mnemonic" on each refresh. The list is cleared
        /// first, so it never accumulates entries across refreshes.
        /// </summary>
        public ListBox lstDisassembly;
        private Label lblBreakpoint;
        private TextBox txtBreakpoint;
        private Label lblAddress;
        private Label lblIX;
        private Label lblIY;
        private Label lblIff1;
        private Label lblIff2;
        private Label lblIM;
        private Button btnSetBreakpoint;
        private Label lblFrames;
        private Label lblFPS;
        private Label lblFrameTime;
        /// <summary>
        /// Disabled, read-only box whose fixed text is set in InitializeComponent. No refresh
        /// method in this class writes to it.
        /// </summary>
        private RichTextBox txtMemoryMap;
        private Button btnStep;
        private Button CpuRun;
        /// <summary>
        /// Enabled from construction with a 1 ms interval, so the readouts refresh on every tick
        /// the message loop delivers, even before Run is pressed. CpuRun_Click stops it and starts
        /// it again.
        /// </summary>
        public System.Windows.Forms.Timer uiUpdateTimer;
        private GroupBox grpAudio;
        private Label lblTone1;
        private Label lblTone2;
        private Label lblNoise;
        private Label lblTone0;

        /// <summary>
        /// Receives the CPU and bus to inspect and the main form that controls execution. It must
        /// store all three before any code that raises a refresh runs.
        /// </summary>
        public DebuggerForm(Z80 cpu, SmsMemoryBus memoryBus, WelranoForm1 mainForm)
        {
            // Creates every control and wires the event handlers. No event is raised during this
            // call, because the start box's text is assigned before its TextChanged handler is
            // attached.
            InitializeComponent();
            _cpu = cpu;
            _memoryBus = memoryBus;
            _mainForm = mainForm;
            // Setting this text raises TextChanged, which runs btnRefreshMemory_Click and
            // therefore a full UpdateDisplay. That is why the three fields above must already be
            // assigned. "0000" parses as address 0, so the dump starts at the bottom of the
            // address space.
            txtMemoryStart.Text = "0000";
            // Fills the views once so the window is populated before the first timer tick. Ticks
            // are only delivered through the message loop, which runs after the constructor
            // returns.
            UpdateDisplay();
            UpdateStackView();
            UpdateDisassemblyView();
        }
        /// <summary>
        /// Toggles execution through the main form. It picks the branch from the main form's
        /// IsRunning flag, so the button caption follows that flag on each click instead of being
        /// tracked here.
        /// </summary>
        private void CpuRun_Click(object sender, EventArgs e)
        {
            if (_mainForm.IsRunning)
            {
                // It is running, so stop it
                _mainForm.StopEmulator();
                // Caption now offers the opposite action, so after stopping the button reads "CPU
                // Run".
                CpuRun.Text = "CPU Run";
                // Stopping the timer freezes the readouts. The refresh right after it makes the
                // frozen view show the state at the moment of stopping, not at the last tick.
                uiUpdateTimer.Stop();
                UpdateDisplay();
            }
            else
            {
                // It is stopped, so start it
                _mainForm.StartEmulator();
                // Caption offers the opposite action while the emulator runs.
                CpuRun.Text = "CPU Stop";
                // Resumes periodic refresh while the emulator runs. If the timer is already
                // enabled from construction, this leaves it running.
                uiUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Advances the CPU directly, not through the main form. A refresh follows only when Step
        /// returns normally.
        /// </summary>
        private void btnStep_Click(object sender, EventArgs e)
        {
            // Executes one instruction, then refreshes. An exception from the processor, such as
            // an opcode it lacks, is shown in a dialog, so it does not escape the click handler.
            try
            {
                // Runs one instruction on the shared CPU. The views below then read the resulting
                // registers and memory.
                _cpu.Step();
                // Not reached when Step throws. In that case the dialog is shown, and this handler
                // leaves the views as they were at the last refresh.
                UpdateDisplay();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CPU Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turns the hex text in the breakpoint box into the main form's nullable breakpoint
        /// address. Text that doesn't parse clears it.
        /// </summary>
        private void btnSetBreakpoint_Click(object sender, EventArgs e)
        {
            // HexNumber accepts hex digits with surrounding whitespace but no "0x" prefix. For
            // example, "1A2B" sets 0x1A2B, while "0x1A2B" fails to parse.
            if (ushort.TryParse(txtBreakpoint.Text, NumberStyles.HexNumber, null, out ushort bp))
            {
                // Replaces any earlier breakpoint, so only one address is held at a time.
                _mainForm.Breakpoint = bp;
            }
            else
            {
                // Any text that fails to parse clears the breakpoint rather than keeping the old
                // one. This includes an empty box, a prefixed value or a value above FFFF such as
                // "10000".
                _mainForm.Breakpoint = null;
            }
        }

        /// <summary>
        /// Also handles TextChanged on the start address box. Each keystroke there re-renders every
        /// panel, not only the memory dump.
        /// </summary>
        private void btnRefreshMemory_Click(object sender, EventArgs e)
        {
            UpdateDisplay();
        }
        /// <summary>
        /// Public so the main form can also drive a refresh. Each tick rebuilds all panels from
        /// current CPU and memory state.
        /// </summary>
        public void uiUpdateTimer_Tick(object? sender, EventArgs e)
        {
            // Refresh the screens/text/lists
            UpdateDisplay();
        }
        /// <summary>
        /// Central refresh. It formats the register and statistics labels, rebuilds the dump, stack
        /// and disassembly, and then reads the audio registers when a machine is present.
        /// </summary>
        private void UpdateDisplay()
        {
            // Register pairs are shown through their Word value. X4 pads to four hex digits, so a
            // value of 0x3F prints as "003F".
            lblAF.Text = $"AF: {_cpu.AF.Word:X4}";
            lblBC.Text = $"BC: {_cpu.BC.Word:X4}";
            lblDE.Text = $"DE: {_cpu.DE.Word:X4}";
            lblHL.Text = $"HL: {_cpu.HL.Word:X4}";
            // PC and SP are formatted directly rather than through a Word property.
            lblPC.Text = $"PC: {_cpu.PC:X4}";
            lblSP.Text = $"SP: {_cpu.SP:X4}";
            lblIX.Text = $"IX: {_cpu.IX.Word:X4}";
            lblIY.Text = $"IY: {_cpu.IY.Word:X4}";
            // The interrupt flip-flops and mode are printed with their own ToString output,
            // without hex formatting.
            lblIff1.Text = $"IFF1: {_cpu.IFF1}";
            lblIff2.Text = $"IFF2: {_cpu.IFF2}";
            lblIM.Text = $"IM: {_cpu.InterruptMode}";
            // The flag text comes ready-made from the CPU.
            lblFlags.Text = $"Flags: " + _cpu.GetFlagsString();
            // Cumulative T-state count, printed in decimal.
            lblTStates.Text = $"T-States: {_cpu.TotalTStates}";
            // Frame statistics come from the main form. FrameTime keeps one decimal and FPS keeps
            // two, so 16.6667 ms shows as "16.7ms" and 59.94 fps shows as "59.94".
            lblFrames.Text = $"Frames Rendered: {_mainForm.TotalFrameCount}";
            lblFrameTime.Text = $"Frame Time: {_mainForm.FrameTime:F1}ms";
            lblFPS.Text = $"FPS: {_mainForm.FramesPerSecond:F2}";
            // The three list views are rebuilt after the labels, so within one call every panel
            // reflects the same CPU and memory state.
            UpdateMemoryView();
            UpdateStackView();
            UpdateDisassemblyView();
            // Update Audio Registers Readout
            if (_mainForm._machine != null && _mainForm._machine.AudioProcessor != null)
            {
                var audio = _mainForm._machine.AudioProcessor;
                // Register array of the audio processor, indexed 0 to 7 below.
                var regs = audio.Registers;

                // Values are read in pairs. Even indices 0, 2 and 4 are shown with four hex
                // digits, odd indices 1, 3, 5 and 7 with at least one digit, and index 6 on the
                // noise line. X1 is only a minimum width, so a value of 0x1F still prints both
                // digits.
                lblTone0.Text = $"Tone 0: 0x{regs[0]:X4}  (Vol: 0x{regs[1]:X1})";
                lblTone1.Text = $"Tone 1: 0x{regs[2]:X4}  (Vol: 0x{regs[3]:X1})";
                lblTone2.Text = $"Tone 2: 0x{regs[4]:X4}  (Vol: 0x{regs[5]:X1})";
                lblNoise.Text = $"Noise : 0x{regs[6]:X1}     (Vol: 0x{regs[7]:X1})";
            }
        }
        /// <summary>
        /// Builds a 20-row dump of 16 bytes per row, starting at the address typed in
        /// txtMemoryStart. It reads each byte through the bus.
        /// </summary>
        private void UpdateMemoryView()
        {
            // At 16 bytes per row this shows 0x140 bytes, so the next page starts at the typed
            // address plus 0x140.
            int linesToDisplay = 20; // 20 lines * 16 bytes = 320 bytes at a time
            // Parsed again on every refresh with the same HexNumber rules as the breakpoint box,
            // so an edit takes effect on the next tick or keystroke.
            if (!ushort.TryParse(txtMemoryStart.Text, NumberStyles.HexNumber,
                     null, out var start))
            {
                // The timer keeps rewriting this message until the box holds a parseable address
                // again.
                txtMemoryView.Text = "Invalid Hex Address!";
                return;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < linesToDisplay; i++)
            {
                // The cast wraps at 16 bits. For example, starting at FFF0, row 1 is at 0x10000,
                // which is shown as 0000, and later rows continue upward from there.
                ushort currentAddr = (ushort)(start + (i * 16));
                sb.Append($"{currentAddr:X4}: ");

                for (int j = 0; j < 16; j++)
                {
                    // The sum is an int, so it can exceed FFFF. Starting at FFF8, row 0 shows the
                    // eight bytes FFF8 to FFFF and stops. Row 1 then begins at 0008 after the wrap
                    // above.
                    if (currentAddr + j <= 0xFFFF)
                    {
                        
                        // The cast is safe here because the check above keeps the sum within 16
                        // bits.
                        byte val = _memoryBus.Read((ushort)(currentAddr + j));
                        sb.Append($"{val:X2} ");
                    }
                   
                }
                // Ends the row even when the bounds check cut it short, so every row sits on its
                // own line.
                sb.AppendLine();
            }

            // Replaces the whole text at once, which also discards any edits typed into the dump
            // box.
            txtMemoryView.Text = sb.ToString();
        }
        /// <summary>
        /// Lists up to five 16-bit words from SP upward, in the same little-endian order in which
        /// the bytes sit in memory.
        /// </summary>
        private void UpdateStackView()
        {
            lstStack.Items.Clear();
            int stackDepth = 5;
            // The top-of-stack word is listed first. Deeper entries are at higher addresses.
            ushort currentAddr = _cpu.SP;

            for (int i = 0; i < stackDepth; i++)
            {
                // Stops before reading a word that would need address FFFF or beyond. With SP =
                // FFFC, one word is shown from FFFC/FFFD, then the next entry is "FFFE: [End of
                // Mem]", and the loop ends. This guard also keeps the += 2 below from wrapping.
                if (currentAddr >= 0xFFFE)
                {
                    lstStack.Items.Add($"{currentAddr:X4}: [End of Mem]");
                    break;
                }
                byte lo = _memoryBus.Read(currentAddr);
                byte hi = _memoryBus.Read((ushort)(currentAddr + 1));
                // Little-endian combine. A low byte 0x34 followed by a high byte 0x12 gives 1234.
                ushort val = (ushort)((hi << 8) | lo);
                lstStack.Items.Add($"{currentAddr:X4}: {val:X4}");
                // Moves to the next stacked word. Each entry spans two bytes.
                currentAddr += 2;
            }
        }

        /// <summary>
        /// Linear-sweep disassembler. It decodes one instruction at PC, advances by the decoded
        /// length and repeats for eight instructions. A wrong length for one opcode misaligns every
        /// line after it.
        /// </summary>
        private void UpdateDisassemblyView()
        {
            // Clear the list from the last frame
            lstDisassembly.Items.Clear();

            // Peek at the next 8 instructions starting from the current Program Counter
            ushort currentAddr = _cpu.PC;
            // Number of lines produced per refresh, independent of how many bytes they consume.
            int instructionCount = 8;

            for (int i = 0; i < instructionCount; i++)
            {
                // The first byte selects the case. Prefix bytes CB, DD, ED and FD read their
                // second byte inside their own case.
                byte op = _memoryBus.Read(currentAddr);
                string asm;
                // Default length for every case that doesn't set it, including the "UNKNOWN"
                // fallback. Unrecognized bytes therefore advance one byte at a time.
                int instructionLength = 1;

                // Declared outside the switch so the CB, DD CB and FD CB branches can all assign
                // them.
                byte cbSubOpcode = 0;
                int x = 0, y = 0, z = 0;
                // Standard Z80 3-bit register order. Index 6 is the memory operand (HL), so an
                // index from an opcode maps straight to its operand name.
                string[] regs = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
                // Filled only by the CB case, from the low three bits of its sub-opcode.
                string target = "";
                switch (op)
                {
                    // --- Standard 8-Bit Instructions ---
                    case 0x00: asm = "NOP"; break;
                    case 0x01: // LD BC, nn
                        // 16-bit immediates are little-endian, with the low byte at +1 and the
                        // high byte at +2. The bytes 01 34 12 print as "LD BC, 0x1234".
                        ushort v01 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        asm = $"LD BC, 0x{v01:X4}"; instructionLength = 3;
                        break;
                    case 0x02: asm = $"LD (BC), A"; break;
                    case 0x03: asm = "INC BC"; break;
                    case 0x07: asm = "RLCA"; break;
                    case 0x08: asm = "EX AF, AF'"; break;
                    case 0x0A: asm = "LD A, (BC)"; break;
                    case 0x12: asm = "LD (DE), A"; break;
                    case 0x13: asm = "INC DE"; break;
                    case 0x33: asm = "INC SP"; break;
                    case 0x0B: asm = "DEC BC"; break;
                    case 0x3B: asm = "DEC SP"; break;
                    case 0x04: asm = "INC B"; break;
                    case 0x0C: asm = "INC C"; break;
                    case 0x14: asm = "INC D"; break;
                    case 0x1C: asm = "INC E"; break;
                    case 0x24: asm = "INC H"; break;
                    case 0x2C: asm = "INC L"; break;
                    case 0x34: asm = "INC (HL)"; break;
                    case 0x3C: asm = "INC A"; break;
                    case 0x05: asm = "DEC B"; break;
                    case 0x0D: asm = "DEC C"; break;
                    case 0x15: asm = "DEC D"; break;
                    case 0x1D: asm = "DEC E"; break;
                    case 0x25: asm = "DEC H"; break;
                    case 0x2D: asm = "DEC L"; break;
                    case 0x35: asm = "DEC (HL)"; break;
                    case 0x3D: asm = "DEC A"; break;
                    case 0x06: // LD B, n
                        // The single immediate byte follows the opcode, which makes the
                        // instruction two bytes long.
                        byte v06 = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD B, 0x{v06:X2}"; instructionLength = 2;
                        break;
                    case 0x09: asm = "ADD HL, BC"; break;
                    case 0x19: asm = "ADD HL, DE"; break;
                    case 0x29: asm = "ADD HL, HL"; break;
                    case 0x39: asm = "ADD HL, SP"; break;
                    case 0x0E: // LD C, n
                        byte v0E = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD C, 0x{v0E:X2}"; instructionLength = 2;
                        break;
                    case 0x0F: asm = "RRCA"; break;
                    case 0x10: // DJNZ e
                        // The offset is signed and measured from the address after this two-byte
                        // instruction. At 0100 with offset 0xFE (-2), the target is 0100 + 2 - 2 =
                        // 0100, a loop back onto itself.
                        sbyte offsetDJNZ = (sbyte)_memoryBus.Read((ushort)(currentAddr + 1));
                        ushort destDJNZ = (ushort)(currentAddr + 2 + offsetDJNZ);
                        asm = $"DJNZ 0x{destDJNZ:X4}"; instructionLength = 2;
                        break;
                    case 0x11: // LD DE, nn
                        byte low11 = _memoryBus.Read((ushort)(currentAddr + 1));
                        byte high11 = _memoryBus.Read((ushort)(currentAddr + 2));
                        // Prints the high byte before the low byte to form the address. The bytes
                        // 11 00 C0 therefore print as "LD DE, 0xC000", the same as the
                        // combined-word form used elsewhere.
                        asm = $"LD DE, 0x{high11:X2}{low11:X2}"; instructionLength = 3;
                        break;
                    case 0x16: // LD D, n
                        byte v16 = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD D, 0x{v16:X2}"; instructionLength = 2;
                        break;
                    case 0x17: asm = "RLA"; instructionLength = 1; break;
                    case 0x18: // JR e (Relative Jump)
                        sbyte offsetJR = (sbyte)_memoryBus.Read((ushort)(currentAddr + 1));
                        // Same target rule as DJNZ. An offset of 0x10 at 0200 gives 0212.
                        ushort destJR = (ushort)(currentAddr + 2 + offsetJR);
                        asm = $"JR 0x{destJR:X4}"; instructionLength = 2;
                        break;
                    case 0x1A: asm = "LD A, (DE)"; break;
                    case 0x1B: asm = "DEC DE"; break;
                    case 0x1E: // LD E, n
                        byte v1E = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD E, 0x{v1E:X2}"; instructionLength = 2;
                        break;
                    case 0x1F: asm = "RRA"; break;
                    case 0x20: // JR NZ, e
                        sbyte offsetJRNZ = (sbyte)_memoryBus.Read((ushort)(currentAddr + 1));
                        ushort destJRNZ = (ushort)(currentAddr + 2 + offsetJRNZ);
                        asm = $"JR NZ, 0x{destJRNZ:X4}"; instructionLength = 2;
                        break;
                    case 0x21: // LD HL, nn
                        // Same little-endian assembly as LD BC, nn.
                        ushort v21 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        asm = $"LD HL, 0x{v21:X4}"; instructionLength = 3;
                        break;
                    case 0x22: // LD (nn), HL
                        ushort v22 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        // Stores HL at the absolute address, which the output shows in
                        // parentheses.
                        asm = $"LD (0x{v22:X4}), HL"; instructionLength = 3;
                        break;
                    case 0x23: asm = "INC HL"; break;
                    case 0x26: // LD H, n
                        byte v26 = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD H, 0x{v26:X2}"; instructionLength = 2;
                        break;
                    case 0x27: asm = "DAA"; instructionLength = 1; break;
                    case 0x28: // JR Z, e
                        sbyte offsetJRZ = (sbyte)_memoryBus.Read((ushort)(currentAddr + 1));
                        ushort destJRZ = (ushort)(currentAddr + 2 + offsetJRZ);
                        asm = $"JR Z, 0x{destJRZ:X4}"; instructionLength = 2;
                        break;
                    case 0x2A: // LD HL, (nn)
                        ushort v2A = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        asm = $"LD HL, (0x{v2A:X4})"; instructionLength = 3;
                        break;
                    case 0x2B: asm = "DEC HL"; break;
                    case 0x2E: // LD L, n
                        byte v2E = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD L, 0x{v2E:X2}"; instructionLength = 2;
                        break;
                    case 0x2F: asm = "CPL"; break;
                    case 0x30: // JR NC, e
                        sbyte offsetJRNC = (sbyte)_memoryBus.Read((ushort)(currentAddr + 1));
                        ushort destJRNC = (ushort)(currentAddr + 2 + offsetJRNC);
                        asm = $"JR NC, 0x{destJRNC:X4}"; instructionLength = 2;
                        break;
                    case 0x31: // LD SP, nn
                        asm = "LD SP, nn"; instructionLength = 3;
                        break;
                    case 0x32: // LD (nn), A 
                        ushort v32 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        asm = $"LD (0x{v32:X4}), A"; instructionLength = 3;
                        break;
                    case 0x36: // LD (HL), n
                        byte v36 = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"LD (HL), 0x{v36:X2}"; instructionLength = 2;
                        break;
                    case 0x37: asm = "SCF"; break;
                    case 0x38: // JR C, e
                        sbyte offsetJRC = (sbyte)_memoryBus.Read((ushort)(currentAddr + 1));
                        ushort destJRC = (ushort)(currentAddr + 2 + offsetJRC);
                        asm = $"JR C, 0x{destJRC:X4}"; instructionLength = 2;
                        break;
                    case 0x3A: // LD A, (nn)
                        ushort v3A = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        asm = $"LD A, (0x{v3A:X4})"; instructionLength = 3;
                        break;
                    case 0x3E: // LD A, n
                        asm = $"LD A, 0x{_memoryBus.Read((ushort)(currentAddr + 1)):X2}"; instructionLength = 2;
                        break;
                    case 0x3F: asm = "CCF"; break;
                    case 0x40: asm = "LD B, B"; break;
                    case 0x41: asm = "LD B, C"; break;
                    case 0x42: asm = "LD B, D"; break;
                    case 0x43: asm = "LD B, E"; break;
                    case 0x44: asm = "LD B, H"; break;
                    case 0x45: asm = "LD B, L"; break;
                    case 0x46: asm = "LD B, (HL)"; break;
                    case 0x47: asm = "LD B, A"; break;
                    case 0x48: asm = "LD C, B"; break;
                    case 0x49: asm = "LD C, C"; break;
                    case 0x4A: asm = "LD C, D"; break;
                    case 0x4B: asm = "LD C, E"; break;
                    case 0x4C: asm = "LD C, H"; break;
                    case 0x4D: asm = "LD C, L"; break;
                    case 0x4E: asm = "LD C, (HL)"; break;
                    case 0x4F: asm = "LD C, A"; break;
                    case 0x50: asm = "LD D, B"; break;
                    case 0x51: asm = "LD D, C"; break;
                    case 0x52: asm = "LD D, D"; break;
                    case 0x53: asm = "LD D, E"; break;
                    case 0x54: asm = "LD D, H"; break;
                    case 0x55: asm = "LD D, L"; break;
                    case 0x56: asm = "LD D, (HL)"; break;
                    case 0x57: asm = "LD D, A"; break;
                    case 0x58: asm = "LD E, B"; break;
                    case 0x59: asm = "LD E, C"; break;
                    case 0x5A: asm = "LD E, D"; break;
                    case 0x5B: asm = "LD E, E"; break;
                    case 0x5C: asm = "LD E, H"; break;
                    case 0x5D: asm = "LD E, L"; break;
                    case 0x5E: asm = "LD E, (HL)"; break;
                    case 0x5F: asm = "LD E, A"; break;
                    case 0x60: asm = "LD H, B"; break;
                    case 0x61: asm = "LD H, C"; break;
                    case 0x62: asm = "LD H, D"; break;
                    case 0x63: asm = "LD H, E"; break;
                    case 0x64: asm = "LD H, H"; break;
                    case 0x65: asm = "LD H, L"; break;
                    case 0x66: asm = "LD H, (HL)"; break;
                    case 0x67: asm = "LD H, A"; break;
                    case 0x68: asm = "LD L, B"; break;
                    case 0x69: asm = "LD L, C"; break;
                    case 0x6A: asm = "LD L, D"; break;
                    case 0x6B: asm = "LD L, E"; break;
                    case 0x6C: asm = "LD L, H"; break;
                    case 0x6D: asm = "LD L, L"; break;
                    case 0x6E: asm = "LD L, (HL)"; break;
                    case 0x6F: asm = "LD L, A"; break;
                    case 0x70: asm = "LD (HL), B"; break;
                    case 0x71: asm = "LD (HL), C"; break;
                    case 0x72: asm = "LD (HL), D"; break;
                    case 0x73: asm = "LD (HL), E"; break;
                    case 0x74: asm = "LD (HL), H"; break;
                    case 0x75: asm = "LD (HL), L"; break;
                    case 0x76: asm = "HALT"; break;
                    case 0x77: asm = "LD (HL), A"; break;
                    case 0x78: asm = "LD A, B"; break;
                    case 0x79: asm = "LD A, C"; break;
                    case 0x7A: asm = "LD A, D"; break;
                    case 0x7B: asm = "LD A, E"; break;
                    case 0x7C: asm = "LD A, H"; break;
                    case 0x7D: asm = "LD A, L"; break;
                    case 0x7E: asm = "LD A, (HL)"; break;
                    case 0x7F: asm = "LD A, A"; break;
                    case 0x80: asm = "ADD A, B"; break;
                    case 0x81: asm = "ADD A, C"; break;
                    case 0x82: asm = "ADD A, D"; break;
                    case 0x83: asm = "ADD A, E"; break;
                    case 0x84: asm = "ADD A, H"; break;
                    case 0x85: asm = "ADD A, L"; break;
                    case 0x86: asm = "ADD A, (HL)"; break;
                    case 0x87: asm = "ADD A, A"; break;
                    // Covers the eight ADC A, r opcodes with one table lookup instead of one case
                    // each. For example, 0x8E - 0x88 = 6 selects "(HL)", giving "ADC A, (HL)".
                    case >= 0x88 and <= 0x8F:
                        // Subtract 0x88 to get an index from 0 to 7
                        asm = $"ADC A, {regs[op - 0x88]}";
                        instructionLength = 1;
                        break;
                    case 0x90: asm = "SUB B"; break;
                    case 0x91: asm = "SUB C"; break;
                    case 0x92: asm = "SUB D"; break;
                    case 0x93: asm = "SUB E"; break;
                    case 0x94: asm = "SUB H"; break;
                    case 0x95: asm = "SUB L"; break;
                    case 0x96: asm = "SUB (HL)"; break;
                    case 0x97: asm = "SUB A"; break;
                    case 0x98: asm = "SBC A, B"; break;
                    case 0x99: asm = "SBC A, C"; break;
                    case 0x9A: asm = "SBC A, D"; break;
                    case 0x9B: asm = "SBC A, E"; break;
                    case 0x9C: asm = "SBC A, H"; break;
                    case 0x9D: asm = "SBC A, L"; break;
                    case 0x9E: asm = "SBC A, (HL)"; break;
                    case 0x9F: asm = "SBC A, A"; break;
                    case 0xA0: asm = "AND B"; break;
                    case 0xA1: asm = "AND C"; break;
                    case 0xA2: asm = "AND D"; break;
                    case 0xA3: asm = "AND E"; break;
                    case 0xA4: asm = "AND H"; break;
                    case 0xA5: asm = "AND L"; break;
                    case 0xA6: asm = "AND (HL)"; break;
                    case 0xA7: asm = "AND A"; break;
                    case 0xA8: asm = "XOR B"; break;
                    case 0xA9: asm = "XOR C"; break;
                    case 0xAA: asm = "XOR D"; break;
                    case 0xAB: asm = "XOR E"; break;
                    case 0xAC: asm = "XOR H"; break;
                    case 0xAD: asm = "XOR L"; break;
                    case 0xAE: asm = "XOR (HL)"; break;
                    case 0xAF: asm = "XOR A"; break;
                    case 0xB0: asm = "OR B"; break;
                    case 0xB1: asm = "OR C"; break;
                    case 0xB2: asm = "OR D"; break;
                    case 0xB3: asm = "OR E"; break;
                    case 0xB4: asm = "OR H"; break;
                    case 0xB5: asm = "OR L"; break;
                    case 0xB6: asm = "OR (HL)"; break;
                    case 0xB7: asm = "OR A"; break;
                    case 0xB8: asm = "CP B"; break;
                    case 0xB9: asm = "CP C"; break;
                    case 0xBA: asm = "CP D"; break;
                    case 0xBB: asm = "CP E"; break;
                    case 0xBC: asm = "CP H"; break;
                    case 0xBD: asm = "CP L"; break;
                    case 0xBE: asm = "CP (HL)"; break;
                    case 0xBF: asm = "CP A"; break;
                    // --- Standard Stack & Flow Control ---
                    case 0xC1: asm = "POP BC"; break;

                    case 0xC2: // JP NZ, nn
                    case 0xCA: // JP Z, nn
                    case 0xD2: // JP NC, nn
                    case 0xDA: // JP C, nn
                    case 0xE2: // JP PO, nn
                    case 0xEA: // JP PE, nn
                    case 0xF2: // JP P, nn
                    case 0xFA: // JP M, nn
                        // One body serves all eight conditional jumps. The target address is read
                        // once, and the condition name is then chosen by the nested switch.
                        ushort jumpAddr = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        string condPrefix = "";
                        // Maps each opcode to its condition code name. For example, 0xDA yields
                        // "C".
                        switch (op)
                        {
                            case 0xC2: condPrefix = "NZ"; break;
                            case 0xCA: condPrefix = "Z"; break;
                            case 0xD2: condPrefix = "NC"; break;
                            case 0xDA: condPrefix = "C"; break;
                            case 0xE2: condPrefix = "PO"; break;
                            case 0xEA: condPrefix = "PE"; break;
                            case 0xF2: condPrefix = "P"; break;
                            case 0xFA: condPrefix = "M"; break;
                        }
                        // The output has a comma between the condition and the target. Bytes CA 00
                        // 80 print as "JP Z, 0x8000".
                        asm = $"JP {condPrefix}, 0x{jumpAddr:X4}"; instructionLength = 3;
                        break;

                    case 0xC0: asm = "RET NZ"; break;
                    case 0xE0: asm = "RET PO"; break;
                    case 0xE8: asm = "RET PE"; break;
                    case 0xF0: asm = "RET P"; break;
                    case 0xF8: asm = "RET M"; break;
                    case 0xC3: // JP nn
                        byte jL = _memoryBus.Read((ushort)(currentAddr + 1));
                        byte jH = _memoryBus.Read((ushort)(currentAddr + 2));
                        // Prints the high byte, then the low byte. Bytes C3 00 02 print as "JP
                        // 0x0200".
                        asm = $"JP 0x{jH:X2}{jL:X2}"; instructionLength = 3;
                        break;
                    case 0xC4: // CALL NZ
                    case 0xCC: // CALL Z
                    case 0xD4: // CALL NC
                    case 0xDC: // CALL C
                    case 0xE4: // CALL PO
                    case 0xEC: // CALL PE
                    case 0xF4: // CALL P
                    case 0xFC: // CALL M
                                // Gather the 16-bit address
                        ushort callAddr = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));

                        // Figure out the condition text
                        string callCondPrefix = "";
                        // Same opcode-to-condition mapping as the conditional jumps. Each CALL
                        // opcode is the matching JP opcode plus 2.
                        switch (op)
                        {
                            case 0xC4: callCondPrefix = "NZ"; break;
                            case 0xCC: callCondPrefix = "Z"; break;
                            case 0xD4: callCondPrefix = "NC"; break;
                            case 0xDC: callCondPrefix = "C"; break;
                            case 0xE4: callCondPrefix = "PO"; break;
                            case 0xEC: callCondPrefix = "PE"; break;
                            case 0xF4: callCondPrefix = "P"; break;
                            case 0xFC: callCondPrefix = "M"; break;
                        }

                        // Bytes C4 38 00 print as "CALL NZ, 0x0038". Like the jumps, these take
                        // three bytes.
                        asm = $"CALL {callCondPrefix}, 0x{callAddr:X4}"; instructionLength = 3;
                        break;
                    case 0xC5: asm = "PUSH BC"; break;
                    case 0xC6: // ADD A, n
                        byte c6Val = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"ADD A, 0x{c6Val:X2}"; instructionLength = 2;
                        break;
                    // Each RST target is the opcode masked with 0x38. For example, 0xFF gives 38h
                    // and 0xD7 gives 10h.
                    case 0xC7: asm = "RST 00h"; break;
                    case 0xCF: asm = "RST 08h"; break;
                    case 0xD7: asm = "RST 10h"; break;
                    case 0xDF: asm = "RST 18h"; break;
                    case 0xE7: asm = "RST 20h"; break;
                    case 0xEF: asm = "RST 28h"; break;
                    case 0xF7: asm = "RST 30h"; break;
                    case 0xFF: asm = "RST 38h"; break;
                    case 0xC8: asm = "RET Z"; break;
                    case 0xC9: asm = "RET"; break;
                    // CB-prefixed instructions are always two bytes here. The sub-opcode is split
                    // into fields x, y and z, which pick the operation, the bit number or shift
                    // type, and the operand.
                    case 0xCB: // Bit Manipulation (0xCB Prefix)
                               // Read the 2nd byte of the instruction
                        cbSubOpcode = _memoryBus.Read((ushort)(currentAddr + 1));

                        // Break the sub-opcode down into its 3 bit-groups
                        x = cbSubOpcode >> 6;       // Top 2 bits (00=Shift, 01=BIT, 10=RES, 11=SET)
                        y = (cbSubOpcode >> 3) & 7; // Middle 3 bits (Bit number OR Shift type)
                        z = cbSubOpcode & 7;        // Bottom 3 bits (Target Register)

                        // Translate Z into a 3-bit hardware register index

                        target = regs[z];

                        // Example: CB 7E gives x = 1, y = 7 and z = 6, which prints "BIT 7, (HL)".
                        // CB 38 gives x = 0 and y = 7, which selects "SRL B".
                        if (x == 0)
                        {
                            // --- Rotations and Shifts ---
                            string[] shifts = { "RLC", "RRC", "RL", "RR", "SLA", "SRA", "SLL", "SRL" };
                            // The index expression equals y. The shift names follow the Z80 order
                            // for y = 0 to 7.
                            asm = $"{shifts[(cbSubOpcode >> 3) & 7]} {target}";
                        }
                        else if (x == 1)
                        {
                            // --- Test Bit ---
                            asm = $"BIT {y}, {target}";
                        }
                        else if (x == 2)
                        {
                            // --- Reset Bit ---
                            asm = $"RES {y}, {target}";
                        }
                        else if (x == 3)
                        {
                            // --- Set Bit ---
                            asm = $"SET {y}, {target}";
                        }
                        else
                        {
                            asm = $"CB UNKNOWN (CB {cbSubOpcode:X2})";
                        }

                        // Covers every CB form decoded above, since the whole instruction is the
                        // prefix plus the sub-opcode.
                        instructionLength = 2; // Since it is a prefix, it is now 2 bytes
                        break;
                    case 0xCD: // CALL nn
                        ushort c1CallAddr = (ushort)(_memoryBus.Read((ushort)(currentAddr + 1)) | (_memoryBus.Read((ushort)(currentAddr + 2)) << 8));
                        asm = $"CALL 0x{c1CallAddr:X4}"; instructionLength = 3;
                        break;
                    case 0xCE: // ADC A, n
                        byte ceVal = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"ADC A, 0x{ceVal:X2}"; instructionLength = 2;
                        break;
                    case 0xD0: asm = "RET NC"; break;
                    case 0xD1: asm = "POP DE"; break;
                    case 0xD3: // OUT (n), A
                        // The port number is the immediate byte. Bytes D3 BF print as "OUT (0xBF),
                        // A".
                        byte op_d3 = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"OUT (0x{op_d3:X2}), A"; instructionLength = 2;
                        break;
                    case 0xD9: asm = "EXX"; break;
                    case 0xD5: asm = "PUSH DE"; break;
                    case 0xD6: // SUB n
                        byte d6Val = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"SUB 0x{d6Val:X2}"; instructionLength = 2;
                        break;
                    case 0xD8: asm = "RET C"; break;
                    case 0xDB: // IN A, (n)
                        // Reads from the 8-bit port given by the immediate byte.
                        byte db = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"IN A, (0x{db:X2})"; instructionLength = 2;
                        break;
                    // IX instructions. The second byte selects the operation, and operands start
                    // at +2, so every length here counts the prefix. The plain form is 2 bytes, d
                    // or n adds 1, and nn or d-and-n adds 2.
                    case 0xDD:
                        // Look at the byte right after 0xDD
                        byte dd_subOp = _memoryBus.Read((ushort)(currentAddr + 1));

                        // Chain of sub-opcode tests. A sub-opcode that isn't listed falls through
                        // to the "DD PREFIX UNKNOWN" line at the end.
                        if (dd_subOp == 0x09) { asm = "ADD IX, BC"; instructionLength = 2; }
                        else if (dd_subOp == 0x19) { asm = "ADD IX, DE"; instructionLength = 2; }
                        else if (dd_subOp == 0x29) { asm = "ADD IX, IX"; instructionLength = 2; }
                        else if (dd_subOp == 0x39) { asm = "ADD IX, SP"; instructionLength = 2; }
                        else if (dd_subOp == 0x21)
                        { // LD IX, nn
                            // The immediate follows the two prefix bytes, so the low byte sits at
                            // +2 and the high byte at +3. DD 21 00 C1 prints as "LD IX, 0xC100".
                            ushort dd_21 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                            asm = $"LD IX, 0x{dd_21:X4}"; instructionLength = 4;
                        }
                        else if (dd_subOp == 0x22)
                        { // LD (nn), IX
                            ushort dd_22 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                            asm = $"LD (0x{dd_22:X4}), IX"; instructionLength = 4;
                        }
                        else if (dd_subOp == 0x23) { asm = "INC IX"; instructionLength = 2; }
                        else if (dd_subOp == 0x24) { asm = "INC IXH"; instructionLength = 2; }  // INC IXH
                        else if (dd_subOp == 0x25) { asm = "DEC IXH"; instructionLength = 2; }  // DEC IXH
                        else if (dd_subOp == 0x26)
                        {
                            // The immediate byte sits at +2, after the two opcode bytes.
                            byte dd_26 = _memoryBus.Read((ushort)(currentAddr + 2));
                            asm = $"LD IXH, 0x{dd_26:X2}"; instructionLength = 3;
                        }  // LD IXH, n
                        else if (dd_subOp == 0x2A)
                        { // LD IX, (nn)
                            ushort dd_2A = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                            asm = $"LD IX, (0x{dd_2A:X4})"; instructionLength = 4;
                        }
                        else if (dd_subOp == 0x2B) { asm = "DEC IX"; instructionLength = 2; }
                        else if (dd_subOp == 0x2D) { asm = "DEC IXL"; instructionLength = 2; } // DEC IXL
                        else if (dd_subOp == 0x2E)
                        {
                            byte dd_2E = _memoryBus.Read((ushort)(currentAddr + 2));
                            asm = $"LD IXL, 0x{dd_2E:X2}"; instructionLength = 3;
                        }  // LD IXL, n
                        else if (dd_subOp == 0x34)
                        { // INC (IX + d)
                            // Displacement is a signed byte. A byte of 0xFB reads as -5 and prints
                            // as "(IX-5)", while 0x05 prints as "(IX+5)".
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            // A "+" is added only for zero or positive values, because negative
                            // numbers already format with a leading "-". Zero shows as "(IX+0)".
                            string sign = d >= 0 ? "+" : "";
                            asm = $"INC (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x35)
                        { // DEC (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"DEC (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x36)
                        { // LD (IX + d), n
                            // Four-byte layout DD 36 d n: displacement at +2, immediate value at
                            // +3.
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            byte dd_36_val = _memoryBus.Read((ushort)(currentAddr + 3));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), 0x{dd_36_val:X2}"; instructionLength = 4;
                        }
                        else if (dd_subOp == 0x46)
                        { // LD B, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD B, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x4E)
                        { // LD C, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD C, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x56)
                        { // LD D, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD D, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x5E)
                        { // LD E, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD E, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x66)
                        { // LD H, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD H, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x67) { asm = "LD IXH, A"; instructionLength = 2; } // LD IXH, A
                        else if (dd_subOp == 0x68) { asm = "LD IXL, B"; instructionLength = 2; } // LD IXL, B
                        else if (dd_subOp == 0x69) { asm = "LD IXL, C"; instructionLength = 2; } // LD IXL, C
                        else if (dd_subOp == 0x6A) { asm = "LD IXL, D"; instructionLength = 2; } // LD IXL, D
                        else if (dd_subOp == 0x6E)
                        { // LD L, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD L, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x6F) { asm = "LD IXL, A"; instructionLength = 2; } // LD IXL, A
                        else if (dd_subOp == 0x70)
                        { // LD (IX + d), B
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), B"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x71)
                        { // LD (IX + d), C
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), C"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x72)
                        { // LD (IX + d), D
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), D"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x73)
                        { // LD (IX + d), E
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), E"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x74)
                        { // LD (IX + d), H
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), H"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x75)
                        { // LD (IX + d), L
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), L"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x77)
                        { // LD (IX + d), A
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IX{sign}{d}), A"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x7C) { asm = "LD A, IXH"; instructionLength = 2; } // LD A, IXH
                        else if (dd_subOp == 0x7E)
                        { // LD A, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD A, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x86)
                        { // ADD A, (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"ADD A, (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0x96)
                        { // SUB (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"SUB (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0xCB)
                        { // DDCB Prefix (Bit operations on IX + d)
                            // Prefix layout DD CB d op. The displacement comes before the
                            // operation byte, so it is read from +2 and the operation from +3.
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            cbSubOpcode = _memoryBus.Read((ushort)(currentAddr + 3));

                            // Only the top two bits are used to pick the form.
                            x = cbSubOpcode >> 6;

                            string sign = d >= 0 ? "+" : "";

                            // Only BIT is decoded for IX. Bytes DD CB 03 46 give x = 1 and bit
                            // (0x46 >> 3) & 7 = 0, which prints "BIT 0, (IX+3)". Other forms print
                            // the displacement and raw operation byte.
                            if (x == 1) { asm = $"BIT {(cbSubOpcode >> 3) & 7}, (IX{sign}{d})"; }
                            else { asm = $"DD CB (IX{sign}{d}) {cbSubOpcode:X2}"; }

                            // Covers the full DD CB d op sequence whichever branch produced the
                            // text.
                            instructionLength = 4;
                        }
                        else if (dd_subOp == 0xBE)
                        { // CP (IX + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"CP (IX{sign}{d})"; instructionLength = 3;
                        }
                        else if (dd_subOp == 0xE1) { asm = "POP IX"; instructionLength = 2; }
                        else if (dd_subOp == 0xE5) { asm = "PUSH IX"; instructionLength = 2; }
                        else if (dd_subOp == 0xE9) { asm = "JP (IX)"; instructionLength = 2; }
                        else
                        {
                            // An unknown DD form is assumed to be two bytes. The sweep resumes
                            // right after the sub-opcode.
                            asm = $"DD PREFIX UNKNOWN (0x{dd_subOp:X2})"; instructionLength = 2;
                        }
                        break;
                    case 0xDE: // SBC A, n
                        byte deVal = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"SBC A, 0x{deVal:X2}"; instructionLength = 2;
                        break;
                    case 0xE1: asm = "POP HL"; break;
                    case 0xE3: asm = "EX (SP), HL"; break;
                    case 0xE5: asm = "PUSH HL"; break;
                    case 0xE6: // AND n
                        byte e6Val = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"AND 0x{e6Val:X2}"; instructionLength = 2;
                        break;
                    case 0xE9: asm = "JP (HL)"; break;
                    case 0xEB: asm = "EX DE, HL"; break;
                    // Extended instructions. Each is two bytes, except the LD to or from an
                    // absolute address, which carries a 16-bit operand at +2 and +3 for four bytes
                    // in total.
                    case 0xED: // Extended Instructions (ED Prefix)
                        byte ed_subOp = _memoryBus.Read((ushort)(currentAddr + 1));
                        switch (ed_subOp)
                        {
                            case 0x42: asm = "SBC HL, BC"; instructionLength = 2; break;
                            case 0x43:
                                // Bytes ED 43 00 C0 print as "LD (0xC000), BC".
                                ushort ed43 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                                asm = $"LD (0x{ed43:X4}), BC"; instructionLength = 4; break;
                            case 0x44: asm = "NEG"; instructionLength = 2; break;
                            case 0x47: asm = "LD I, A"; instructionLength = 2; break;
                            case 0x4A: asm = "ADC HL, BC"; instructionLength = 2; break;
                            case 0x4B:
                                ushort ed4B = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                                asm = $"LD BC, (0x{ed4B:X4})"; instructionLength = 4; break;
                            case 0x4D: asm = "RETI"; instructionLength = 2; break;
                            case 0x52: asm = "SBC HL, DE"; instructionLength = 2; break;
                            case 0x53:
                                ushort ed53 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                                asm = $"LD (0x{ed53:X4}), DE"; instructionLength = 4; break;
                            // Sets interrupt mode 1. Mode 2 is 0x5E below.
                            case 0x56: asm = "IM 1"; instructionLength = 2; break;
                            case 0x58: asm = "IN E, (C)"; instructionLength = 2; break;
                            case 0x5A: asm = "ADC HL, DE"; instructionLength = 2; break;
                            case 0x5B:
                                ushort ed5B = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                                asm = $"LD DE, (0x{ed5B:X4})"; instructionLength = 4; break;
                            case 0x5E: asm = "IM 2"; instructionLength = 2; break;
                            case 0x5F: asm = "LD A, R"; instructionLength = 2; break;
                            case 0x6A: asm = "ADC HL, HL"; instructionLength = 2; break;
                            case 0x62: asm = "SBC HL, HL"; instructionLength = 2; break;
                            case 0x73:
                                ushort ed73 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                                asm = $"LD (0x{ed73:X4}), SP"; instructionLength = 4; break;
                            case 0x72: asm = "SBC HL, SP"; instructionLength = 2; break;
                            case 0x78: asm = "IN A, (C)"; instructionLength = 2; break;
                            case 0x7A: asm = "ADC HL, SP"; instructionLength = 2; break;
                            case 0x7B:
                                ushort ed7B = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                                asm = $"LD SP, (0x{ed7B:X4})"; instructionLength = 4; break;
                            case 0xA0: asm = "LDI"; instructionLength = 2; break;
                            case 0xB0: asm = "LDIR"; instructionLength = 2; break;
                            case 0xB1: asm = "CPIR"; instructionLength = 2; break;
                            case 0xB8: asm = "LDDR"; instructionLength = 2; break;
                            default:
                                // Unknown ED forms are treated as two bytes, the prefix plus the
                                // sub-opcode.
                                asm = $"EXT UNKNOWN (ED {ed_subOp:X2})"; instructionLength = 2; break;
                        }
                        break;

                    case 0xEE: // XOR n
                        byte eeVal = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"XOR 0x{eeVal:X2}"; instructionLength = 2;
                        break;
                    case 0xF1: asm = "POP AF"; break;
                    case 0xF3: asm = "DI"; break;
                    case 0xF5: asm = "PUSH AF"; break;
                    case 0xF6: // OR n
                        byte f6Val = _memoryBus.Read((ushort)(currentAddr + 1));
                        asm = $"OR 0x{f6Val:X2}"; instructionLength = 2;
                        break;
                    case 0xF9: asm = "LD SP, HL"; break;
                    case 0xFB: asm = "EI"; break;
                    case 0xFD: // IY Index Registers
                        // IY instructions, laid out exactly like the DD branch. Operands start at
                        // +2 and lengths count the prefix.
                        byte fd_subOp = _memoryBus.Read((ushort)(currentAddr + 1));
                        if (fd_subOp == 0x09) { asm = "ADD IY, BC"; instructionLength = 2; }
                        else if (fd_subOp == 0x19) { asm = "ADD IY, DE"; instructionLength = 2; }
                        else if (fd_subOp == 0x21) // LD IY, nn
                        {
                            // Little-endian immediate at +2 and +3. FD 21 F0 DF prints as "LD IY,
                            // 0xDFF0".
                            ushort fd_21 = (ushort)(_memoryBus.Read((ushort)(currentAddr + 2)) | (_memoryBus.Read((ushort)(currentAddr + 3)) << 8));
                            asm = $"LD IY, 0x{fd_21:X4}"; instructionLength = 4;
                        }
                        else if (fd_subOp == 0x29) { asm = "ADD IY, IY"; instructionLength = 2; }
                        else if (fd_subOp == 0x23) { asm = "INC IY"; instructionLength = 2; }
                        else if (fd_subOp == 0x34) { // INC (IY + d)
                            // Signed displacement with the same sign formatting as the IX forms,
                            // so 0xFF prints as "(IY-1)".
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"INC (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x35) { // DEC (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"DEC (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x36) { // LD (IY + d), n
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            // Four-byte layout FD 36 d n, with the value written at +3.
                            byte fd_36_val = _memoryBus.Read((ushort)(currentAddr + 3));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), 0x{fd_36_val:X2}"; instructionLength = 4;
                        }
                        else if (fd_subOp == 0x46) { // LD B, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD B, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x4E) { // LD C, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD C, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x56) { // LD D, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD D, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x5E) { // LD E, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD E, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x66) { // LD H, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD H, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x6E) { // LD L, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD L, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x72) { // LD (IY + d), D
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), D"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x73) { // LD (IY + d), E
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), E"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x74) { // LD (IY + d), H
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), H"; instructionLength = 3;
                        }

                        else if (fd_subOp == 0x77) { // LD (IY + d), A
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), A"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x7E) { // LD A, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD A, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x84) { asm = "ADD A, IYH"; instructionLength = 2; }
                        else if (fd_subOp == 0x85) { asm = "ADD A, IYL"; instructionLength = 2; }
                        else if (fd_subOp == 0x86) { // ADD A, (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"ADD A, (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x96) { // SUB (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"SUB (IY{sign}{d})"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0xA6) { // AND (IY + d)
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"AND (IY{sign}{d})"; instructionLength = 3;
                        }

                        else if (fd_subOp == 0xCB)
                        {
                            // As in DD CB: displacement at +2, operation at +3.
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            // Same sign rule as the other indexed forms, so only non-negative
                            // displacements get a "+".
                            string sign = d >= 0 ? "+" : "";
                            cbSubOpcode = _memoryBus.Read((ushort)(currentAddr + 3));

                            // Break the sub-opcode down into its 3 bit-groups
                            x = cbSubOpcode >> 6;       // Top 2 bits (00=Shift, 01=BIT, 10=RES, 11=SET)
                            // Unlike the DD CB branch, the bit number is kept in y and used by
                            // BIT, RES and SET alike. Bytes FD CB FE C6 give x = 3 and y = 0,
                            // which prints "SET 0, (IY-2)".
                            y = (cbSubOpcode >> 3) & 7; // Middle 3 bits (Bit number OR Shift type)
                            z = cbSubOpcode & 7;        // Bottom 3 bits (Target Register)

                            // Decode the operation
                            if (x == 1)
                            {
                                // --- Test Bit ---
                                asm = $"BIT {y}, (IY{sign}{d})";
                            }
                            else if (x == 2)
                            {
                                // --- Reset Bit ---
                                asm = $"RES {y}, (IY{sign}{d})";
                            }
                            else if (x == 3)
                            {
                                // --- Set Bit ---
                                asm = $"SET {y}, (IY{sign}{d})";
                            }
                            else
                            {
                                // For x = 0, the shift and rotate group, only the raw operation
                                // byte is shown, without the displacement.
                                asm = $"CB SHIFT/ROTATE (0x{cbSubOpcode:X2})";
                            }

                            // Covers the four bytes FD CB d op in every branch.
                            instructionLength = 4;
                        }
                        else if (fd_subOp == 0x71) { // LD (IY + d), C
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), C"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0x75) { // LD (IY + d), L
                            sbyte d = (sbyte)_memoryBus.Read((ushort)(currentAddr + 2));
                            string sign = d >= 0 ? "+" : "";
                            asm = $"LD (IY{sign}{d}), L"; instructionLength = 3;
                        }
                        else if (fd_subOp == 0xE1) { asm = "POP IY"; instructionLength = 2; }
                        else if (fd_subOp == 0xE5) { asm = "PUSH IY"; instructionLength = 2; }
                        else
                        {
                            // Unknown FD forms advance two bytes, like unknown DD forms.
                            asm = $"FD PREFIX UNKNOWN (0x{fd_subOp:X2})"; instructionLength = 2;
                        }
                        break;
                    case 0xFE: // CP n
                        byte feVal = _memoryBus.Read((ushort)(currentAddr + 1));
                        // Compares A with the immediate byte. Bytes FE 10 print as "CP 0x10".
                        asm = $"CP 0x{feVal:X2}"; instructionLength = 2;
                        break;

                    default:
                        // Uses the default length of 1, so the next line decodes the following
                        // byte as a new opcode.
                        asm = $"UNKNOWN (0x{op:X2})";
                        break;
                }

                // --- Display and Iterate ---
                lstDisassembly.Items.Add($"{currentAddr:X4}: {asm}");
                // The addition wraps at 16 bits. An instruction of length 3 at FFFF moves the next
                // line to 0002.
                currentAddr += (ushort)instructionLength;
            }
        }

        /// <summary>
        /// Disposes the designer container when called from Dispose(), which stops and frees the UI
        /// timer it owns, then lets the base form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and positions every control, wires the click handlers, the start box's
        /// TextChanged and the timer's Tick, and adds everything to the form. Layout is suspended
        /// while this runs and resumed at the end, so the form lays out once. The start box gets
        /// its placeholder text before its TextChanged handler is attached, so no refresh runs
        /// before the constructor assigns the CPU, bus and main form.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            lblAF = new Label();
            lblBC = new Label();
            lblDE = new Label();
            lblHL = new Label();
            lblPC = new Label();
            lblSP = new Label();
            lblFlags = new Label();
            lblTStates = new Label();
            txtMemoryStart = new TextBox();
            btnRefreshMemory = new Button();
            txtMemoryView = new RichTextBox();
            lstDisassembly = new ListBox();
            lstStack = new ListBox();
            lblBreakpoint = new Label();
            txtBreakpoint = new TextBox();
            lblAddress = new Label();
            lblIX = new Label();
            lblIY = new Label();
            lblIff1 = new Label();
            lblIff2 = new Label();
            lblIM = new Label();
            btnSetBreakpoint = new Button();
            uiUpdateTimer = new System.Windows.Forms.Timer(components);
            lblFrames = new Label();
            lblFPS = new Label();
            lblFrameTime = new Label();
            txtMemoryMap = new RichTextBox();
            btnStep = new Button();
            CpuRun = new Button();
            grpAudio = new GroupBox();
            lblTone0 = new Label();
            lblNoise = new Label();
            lblTone2 = new Label();
            lblTone1 = new Label();
            grpAudio.SuspendLayout();
            SuspendLayout();
            // 
            // lblAF
            // 
            lblAF.AutoSize = true;
            lblAF.Location = new System.Drawing.Point(12, 9);
            lblAF.Margin = new Padding(2, 0, 2, 0);
            lblAF.Name = "lblAF";
            lblAF.Size = new System.Drawing.Size(33, 25);
            lblAF.TabIndex = 0;
            lblAF.Text = "AF";
            // 
            // lblBC
            // 
            lblBC.AutoSize = true;
            lblBC.Location = new System.Drawing.Point(11, 60);
            lblBC.Margin = new Padding(2, 0, 2, 0);
            lblBC.Name = "lblBC";
            lblBC.Size = new System.Drawing.Size(33, 25);
            lblBC.TabIndex = 1;
            lblBC.Text = "BC";
            // 
            // lblDE
            // 
            lblDE.AutoSize = true;
            lblDE.Location = new System.Drawing.Point(12, 125);
            lblDE.Margin = new Padding(2, 0, 2, 0);
            lblDE.Name = "lblDE";
            lblDE.Size = new System.Drawing.Size(34, 25);
            lblDE.TabIndex = 2;
            lblDE.Text = "DE";
            // 
            // lblHL
            // 
            lblHL.AutoSize = true;
            lblHL.Location = new System.Drawing.Point(12, 188);
            lblHL.Margin = new Padding(2, 0, 2, 0);
            lblHL.Name = "lblHL";
            lblHL.Size = new System.Drawing.Size(33, 25);
            lblHL.TabIndex = 3;
            lblHL.Text = "HL";
            // 
            // lblPC
            // 
            lblPC.AutoSize = true;
            lblPC.Location = new System.Drawing.Point(11, 250);
            lblPC.Margin = new Padding(2, 0, 2, 0);
            lblPC.Name = "lblPC";
            lblPC.Size = new System.Drawing.Size(33, 25);
            lblPC.TabIndex = 4;
            lblPC.Text = "PC";
            // 
            // lblSP
            // 
            lblSP.AutoSize = true;
            lblSP.Location = new System.Drawing.Point(11, 315);
            lblSP.Margin = new Padding(2, 0, 2, 0);
            lblSP.Name = "lblSP";
            lblSP.Size = new System.Drawing.Size(32, 25);
            lblSP.TabIndex = 6;
            lblSP.Text = "SP";
            // 
            // lblFlags
            // 
            lblFlags.AutoSize = true;
            lblFlags.Location = new System.Drawing.Point(110, 65);
            lblFlags.Margin = new Padding(2, 0, 2, 0);
            lblFlags.Name = "lblFlags";
            lblFlags.Size = new System.Drawing.Size(53, 25);
            lblFlags.TabIndex = 7;
            lblFlags.Text = "Flags";
            // 
            // lblTStates
            // 
            lblTStates.AutoSize = true;
            lblTStates.Location = new System.Drawing.Point(110, 9);
            lblTStates.Margin = new Padding(2, 0, 2, 0);
            lblTStates.Name = "lblTStates";
            lblTStates.Size = new System.Drawing.Size(75, 25);
            lblTStates.TabIndex = 8;
            lblTStates.Text = "T-States";
            // 
            // txtMemoryStart
            // 
            txtMemoryStart.Location = new System.Drawing.Point(375, 26);
            txtMemoryStart.Margin = new Padding(2);
            txtMemoryStart.Name = "txtMemoryStart";
            txtMemoryStart.Size = new System.Drawing.Size(150, 31);
            txtMemoryStart.TabIndex = 9;
            txtMemoryStart.Text = "Memory Start";
            txtMemoryStart.TextAlign = HorizontalAlignment.Center;
            txtMemoryStart.TextChanged += btnRefreshMemory_Click;
            // 
            // btnRefreshMemory
            // 
            btnRefreshMemory.Location = new System.Drawing.Point(531, 26);
            btnRefreshMemory.Margin = new Padding(2);
            btnRefreshMemory.Name = "btnRefreshMemory";
            btnRefreshMemory.Size = new System.Drawing.Size(112, 34);
            btnRefreshMemory.TabIndex = 14;
            btnRefreshMemory.Text = "Refresh Memory";
            btnRefreshMemory.UseVisualStyleBackColor = true;
            btnRefreshMemory.Click += btnRefreshMemory_Click;
            // 
            // txtMemoryView
            // 
            txtMemoryView.Location = new System.Drawing.Point(110, 101);
            txtMemoryView.Margin = new Padding(2);
            txtMemoryView.Name = "txtMemoryView";
            txtMemoryView.Size = new System.Drawing.Size(553, 543);
            txtMemoryView.TabIndex = 15;
            txtMemoryView.Text = "Memory View Window";
            // 
            // lstDisassembly
            // 
            lstDisassembly.FormattingEnabled = true;
            lstDisassembly.ItemHeight = 25;
            lstDisassembly.Location = new System.Drawing.Point(709, 10);
            lstDisassembly.Margin = new Padding(2);
            lstDisassembly.Name = "lstDisassembly";
            lstDisassembly.Size = new System.Drawing.Size(314, 329);
            lstDisassembly.TabIndex = 16;
            // 
            // lstStack
            // 
            lstStack.FormattingEnabled = true;
            lstStack.ItemHeight = 25;
            lstStack.Location = new System.Drawing.Point(1029, 10);
            lstStack.Margin = new Padding(2);
            lstStack.Name = "lstStack";
            lstStack.Size = new System.Drawing.Size(162, 329);
            lstStack.TabIndex = 17;
            // 
            // lblBreakpoint
            // 
            lblBreakpoint.AutoSize = true;
            lblBreakpoint.Location = new System.Drawing.Point(710, 372);
            lblBreakpoint.Margin = new Padding(4, 0, 4, 0);
            lblBreakpoint.Name = "lblBreakpoint";
            lblBreakpoint.Size = new System.Drawing.Size(97, 25);
            lblBreakpoint.TabIndex = 19;
            lblBreakpoint.Text = "Breakpoint";
            // 
            // txtBreakpoint
            // 
            txtBreakpoint.Location = new System.Drawing.Point(819, 369);
            txtBreakpoint.Margin = new Padding(4);
            txtBreakpoint.Name = "txtBreakpoint";
            txtBreakpoint.Size = new System.Drawing.Size(155, 31);
            txtBreakpoint.TabIndex = 20;
            // 
            // lblAddress
            // 
            lblAddress.AutoSize = true;
            lblAddress.Location = new System.Drawing.Point(291, 26);
            lblAddress.Margin = new Padding(4, 0, 4, 0);
            lblAddress.Name = "lblAddress";
            lblAddress.Size = new System.Drawing.Size(77, 25);
            lblAddress.TabIndex = 21;
            lblAddress.Text = "Address";
            // 
            // lblIX
            // 
            lblIX.AutoSize = true;
            lblIX.Location = new System.Drawing.Point(11, 372);
            lblIX.Margin = new Padding(2, 0, 2, 0);
            lblIX.Name = "lblIX";
            lblIX.Size = new System.Drawing.Size(28, 25);
            lblIX.TabIndex = 22;
            lblIX.Text = "IX";
            // 
            // lblIY
            // 
            lblIY.AutoSize = true;
            lblIY.Location = new System.Drawing.Point(12, 430);
            lblIY.Margin = new Padding(2, 0, 2, 0);
            lblIY.Name = "lblIY";
            lblIY.Size = new System.Drawing.Size(27, 25);
            lblIY.TabIndex = 23;
            lblIY.Text = "IY";
            // 
            // lblIff1
            // 
            lblIff1.AutoSize = true;
            lblIff1.Location = new System.Drawing.Point(11, 533);
            lblIff1.Margin = new Padding(4, 0, 4, 0);
            lblIff1.Name = "lblIff1";
            lblIff1.Size = new System.Drawing.Size(45, 25);
            lblIff1.TabIndex = 24;
            lblIff1.Text = "IFF1";
            // 
            // lblIff2
            // 
            lblIff2.AutoSize = true;
            lblIff2.Location = new System.Drawing.Point(11, 586);
            lblIff2.Margin = new Padding(4, 0, 4, 0);
            lblIff2.Name = "lblIff2";
            lblIff2.Size = new System.Drawing.Size(45, 25);
            lblIff2.TabIndex = 25;
            lblIff2.Text = "IFF2";
            // 
            // lblIM
            // 
            lblIM.AutoSize = true;
            lblIM.Location = new System.Drawing.Point(11, 486);
            lblIM.Margin = new Padding(4, 0, 4, 0);
            lblIM.Name = "lblIM";
            lblIM.Size = new System.Drawing.Size(33, 25);
            lblIM.TabIndex = 26;
            lblIM.Text = "IM";
            // 
            // btnSetBreakpoint
            // 
            btnSetBreakpoint.Location = new System.Drawing.Point(814, 409);
            btnSetBreakpoint.Margin = new Padding(2);
            btnSetBreakpoint.Name = "btnSetBreakpoint";
            btnSetBreakpoint.Size = new System.Drawing.Size(165, 34);
            btnSetBreakpoint.TabIndex = 27;
            btnSetBreakpoint.Text = "Set Breakpoint";
            btnSetBreakpoint.UseVisualStyleBackColor = true;
            btnSetBreakpoint.Click += btnSetBreakpoint_Click;
            // 
            // uiUpdateTimer
            // 
            uiUpdateTimer.Enabled = true;
            uiUpdateTimer.Interval = 1;
            uiUpdateTimer.Tick += uiUpdateTimer_Tick;
            // 
            // lblFrames
            // 
            lblFrames.AutoSize = true;
            lblFrames.Location = new System.Drawing.Point(14, 660);
            lblFrames.Margin = new Padding(2, 0, 2, 0);
            lblFrames.Name = "lblFrames";
            lblFrames.Size = new System.Drawing.Size(149, 25);
            lblFrames.TabIndex = 28;
            lblFrames.Text = "Frames Rendered";
            // 
            // lblFPS
            // 
            lblFPS.AutoSize = true;
            lblFPS.Location = new System.Drawing.Point(129, 757);
            lblFPS.Margin = new Padding(2, 0, 2, 0);
            lblFPS.Name = "lblFPS";
            lblFPS.Size = new System.Drawing.Size(41, 25);
            lblFPS.TabIndex = 29;
            lblFPS.Text = "FPS";
            // 
            // lblFrameTime
            // 
            lblFrameTime.AutoSize = true;
            lblFrameTime.Location = new System.Drawing.Point(60, 706);
            lblFrameTime.Margin = new Padding(2, 0, 2, 0);
            lblFrameTime.Name = "lblFrameTime";
            lblFrameTime.Size = new System.Drawing.Size(104, 25);
            lblFrameTime.TabIndex = 30;
            lblFrameTime.Text = "Frame Time";
            // 
            // txtMemoryMap
            // 
            txtMemoryMap.Enabled = false;
            txtMemoryMap.Location = new System.Drawing.Point(682, 474);
            txtMemoryMap.Margin = new Padding(4);
            txtMemoryMap.Name = "txtMemoryMap";
            txtMemoryMap.ReadOnly = true;
            txtMemoryMap.Size = new System.Drawing.Size(379, 159);
            txtMemoryMap.TabIndex = 32;
            txtMemoryMap.Text = "Sega Master System Memory Map:\n0x0000 - 0x3FFF: ROM Slot 0 (16KB)\n0x4000 - 0x7FFF: ROM Slot 1 (16KB)\n0x8000 - 0xBFFF: ROM Slot 2 (16KB)\n0xC000 - 0xDFFF: System RAM (8KB)\n0xE000 - 0xFFFF: RAM Mirror";
            // 
            // btnStep
            // 
            btnStep.Location = new System.Drawing.Point(1075, 756);
            btnStep.Margin = new Padding(4);
            btnStep.Name = "btnStep";
            btnStep.Size = new System.Drawing.Size(118, 36);
            btnStep.TabIndex = 33;
            btnStep.Text = "CPU Step";
            btnStep.UseVisualStyleBackColor = true;
            btnStep.Click += btnStep_Click;
            // 
            // CpuRun
            // 
            CpuRun.Location = new System.Drawing.Point(943, 757);
            CpuRun.Margin = new Padding(4);
            CpuRun.Name = "CpuRun";
            CpuRun.Size = new System.Drawing.Size(118, 36);
            CpuRun.TabIndex = 34;
            CpuRun.Text = "CPU Run";
            CpuRun.UseVisualStyleBackColor = true;
            CpuRun.Click += CpuRun_Click;
            // 
            // grpAudio
            // 
            grpAudio.Controls.Add(lblTone1);
            grpAudio.Controls.Add(lblTone2);
            grpAudio.Controls.Add(lblNoise);
            grpAudio.Controls.Add(lblTone0);
            grpAudio.Location = new System.Drawing.Point(266, 658);
            grpAudio.Name = "grpAudio";
            grpAudio.Size = new System.Drawing.Size(397, 222);
            grpAudio.TabIndex = 35;
            grpAudio.TabStop = false;
            grpAudio.Text = "Audio (SN76489)";
            // 
            // lblTone0
            // 
            lblTone0.AutoSize = true;
            lblTone0.Location = new System.Drawing.Point(25, 48);
            lblTone0.Name = "lblTone0";
            lblTone0.Size = new System.Drawing.Size(59, 25);
            lblTone0.TabIndex = 0;
            lblTone0.Text = "Tone0";
            // 
            // lblNoise
            // 
            lblNoise.AutoSize = true;
            lblNoise.Location = new System.Drawing.Point(25, 160);
            lblNoise.Name = "lblNoise";
            lblNoise.Size = new System.Drawing.Size(57, 25);
            lblNoise.TabIndex = 1;
            lblNoise.Text = "Noise";
            // 
            // lblTone2
            // 
            lblTone2.AutoSize = true;
            lblTone2.Location = new System.Drawing.Point(25, 122);
            lblTone2.Name = "lblTone2";
            lblTone2.Size = new System.Drawing.Size(59, 25);
            lblTone2.TabIndex = 2;
            lblTone2.Text = "Tone2";
            // 
            // lblTone1
            // 
            lblTone1.AutoSize = true;
            lblTone1.Location = new System.Drawing.Point(25, 83);
            lblTone1.Name = "lblTone1";
            lblTone1.Size = new System.Drawing.Size(59, 25);
            lblTone1.TabIndex = 3;
            lblTone1.Text = "Tone1";
            // 
            // DebuggerForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1206, 892);
            Controls.Add(grpAudio);
            Controls.Add(CpuRun);
            Controls.Add(btnStep);
            Controls.Add(txtMemoryMap);
            Controls.Add(lblFrameTime);
            Controls.Add(lblFPS);
            Controls.Add(lblFrames);
            Controls.Add(btnSetBreakpoint);
            Controls.Add(lblIM);
            Controls.Add(lblIff2);
            Controls.Add(lblIff1);
            Controls.Add(lblIY);
            Controls.Add(lblIX);
            Controls.Add(lblAddress);
            Controls.Add(txtBreakpoint);
            Controls.Add(lblBreakpoint);
            Controls.Add(lstStack);
            Controls.Add(lstDisassembly);
            Controls.Add(txtMemoryView);
            Controls.Add(btnRefreshMemory);
            Controls.Add(txtMemoryStart);
            Controls.Add(lblTStates);
            Controls.Add(lblFlags);
            Controls.Add(lblSP);
            Controls.Add(lblPC);
            Controls.Add(lblHL);
            Controls.Add(lblDE);
            Controls.Add(lblBC);
            Controls.Add(lblAF);
            Margin = new Padding(2);
            Name = "DebuggerForm";
            Text = "Debugger";
            grpAudio.ResumeLayout(false);
            grpAudio.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
