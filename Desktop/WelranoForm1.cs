using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Core;

namespace Desktop
{
    /// <summary>
    /// Main window. It owns the machine and runs one frame per timer tick on the UI thread, so the
    /// debugger, which refreshes on the same thread, never reads the machine halfway through a
    /// frame.
    /// </summary>
    public class WelranoForm1 : Form
    {
        /// <summary>
        /// Created once and kept for the window's life; a new cartridge is loaded into it, so the
        /// debugger's references stay valid.
        /// </summary>
        public readonly SmsMachine _machine = new();

        /// <summary>
        /// Path of the open cartridge, from which the .sav, .wav and .state files are named; null
        /// until one is opened.
        /// </summary>
        private string? _romPath;
        private WavFileAudioDevice? _audioDevice;
        private readonly Bitmap _screenBitmap = new(256, 192, PixelFormat.Format32bppArgb);
        private readonly Stopwatch _frameWatch = new();
        private readonly Stopwatch _secondWatch = new();
        private int _framesThisSecond;
        private readonly Stopwatch _runClock = new();
        private long _framesSinceStart;

        private System.ComponentModel.IContainer components;
        private MenuStrip mainMenu;
        private ToolStripMenuItem fileMenu;
        private ToolStripMenuItem openRomMenuItem;
        private ToolStripMenuItem saveStateMenuItem;
        private ToolStripMenuItem loadStateMenuItem;
        private ToolStripMenuItem emulationMenu;
        private ToolStripMenuItem resetMenuItem;
        private ToolStripMenuItem toolsMenu;
        private ToolStripMenuItem debuggerMenuItem;
        private PictureBox picScreen;
        public System.Windows.Forms.Timer emulationTimer;

        public bool IsRunning { get; private set; }
        public long TotalFrameCount { get; private set; }

        /// <summary>
        /// Milliseconds the last RunFrame took.
        /// </summary>
        public double FrameTime { get; private set; }

        /// <summary>
        /// Frames run in the last whole second.
        /// </summary>
        public int FramesPerSecond { get; private set; }

        /// <summary>
        /// Kept on the machine, which ends RunFrame early there; the tick then stops emulation.
        /// </summary>
        public ushort? Breakpoint
        {
            get => _machine.Breakpoint;
            set => _machine.Breakpoint = value;
        }

        public WelranoForm1()
        {
            InitializeComponent();
            picScreen.Image = _screenBitmap;
        }

        /// <summary>
        /// The previous cartridge's battery RAM is saved before the new image replaces it, and the
        /// new one's is loaded after LoadCartridge, which would otherwise keep the old contents.
        /// </summary>
        public void OpenRom(string romPath)
        {
            var romData = File.ReadAllBytes(romPath);
            StopEmulator();
            CloseCartridge();
            _romPath = romPath;
            _machine.LoadCartridge(romData);
            _machine.MemoryBus.LoadSaveData(Path.ChangeExtension(romPath, ".sav"));
            _audioDevice = new WavFileAudioDevice(Path.ChangeExtension(romPath, ".wav"));
            _machine.AudioProcessor.AudioDevice = _audioDevice;
            StartEmulator();
        }

        /// <summary>
        /// Battery RAM is written only if the game used it (SaveSaveData decides), and the sound
        /// file is closed so its header gets its sizes.
        /// </summary>
        private void CloseCartridge()
        {
            if (_romPath == null) return;
            _machine.MemoryBus.SaveSaveData(Path.ChangeExtension(_romPath, ".sav"));
            _machine.AudioProcessor.AudioDevice = null;
            _audioDevice?.Dispose();
            _audioDevice = null;
        }

        public void StartEmulator()
        {
            IsRunning = true;
            _secondWatch.Restart();
            _framesThisSecond = 0;
            _runClock.Restart();
            _framesSinceStart = 0;
            emulationTimer.Start();
        }

        public void StopEmulator()
        {
            IsRunning = false;
            emulationTimer.Stop();
        }

        /// <summary>
        /// Ticks can come late (under Mono no faster than about every 16 ms), so a tick runs a
        /// second frame while the clock says frames are owed, keeping the rate near 60 a second.
        /// </summary>
        public void emulationTimer_Tick(object? sender, EventArgs e)
        {
            var framesOwed = _runClock.ElapsedMilliseconds * 60 / 1000;
            for (var i = 0; i < 2 && IsRunning && _framesSinceStart < framesOwed; i++)
            {
                _framesSinceStart++;
                RunOneFrame();
            }
        }

        /// <summary>
        /// An exception from the processor, such as an opcode it lacks, stops emulation and is
        /// shown instead of ending the program.
        /// </summary>
        public void RunOneFrame()
        {
            try
            {
                _frameWatch.Restart();
                _machine.RunFrame();
                FrameTime = _frameWatch.Elapsed.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                StopEmulator();
                MessageBox.Show(ex.Message, "CPU Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            TotalFrameCount++;
            _framesThisSecond++;
            if (_secondWatch.ElapsedMilliseconds >= 1000)
            {
                FramesPerSecond = _framesThisSecond;
                _framesThisSecond = 0;
                _secondWatch.Restart();
            }

            // FrameBuffer holds 0xAARRGGBB ints, the same layout as a 32bpp ARGB bitmap's memory.
            var data = _screenBitmap.LockBits(new Rectangle(0, 0, 256, 192), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(_machine.VideoProcessor.FrameBuffer, 0, data.Scan0, 256 * 192);
            _screenBitmap.UnlockBits(data);
            picScreen.Invalidate();

            if (Breakpoint.HasValue && _machine.Cpu.PC == Breakpoint.Value) StopEmulator();
        }

        /// <summary>
        /// Joypad bits are active low: up, down, left, right, button 1 and button 2 are bits 0 to
        /// 5; 0 means the key is not on the joypad.
        /// </summary>
        private static byte JoypadBit(Keys key) => key switch
        {
            Keys.Up => 0x01,
            Keys.Down => 0x02,
            Keys.Left => 0x04,
            Keys.Right => 0x08,
            Keys.Z => 0x10,
            Keys.X => 0x20,
            _ => 0
        };

        public void WelranoForm1_KeyDown(object? sender, KeyEventArgs e)
        {
            _machine.IoBus.Joypad1Keyboard &= (byte)~JoypadBit(e.KeyCode);
        }

        public void WelranoForm1_KeyUp(object? sender, KeyEventArgs e)
        {
            _machine.IoBus.Joypad1Keyboard |= JoypadBit(e.KeyCode);
        }

        /// <summary>
        /// WinForms treats arrow keys as dialog keys that move focus, so without this they never
        /// raise KeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return JoypadBit(keyData) != 0 || base.IsInputKey(keyData);
        }

        private void openRomMenuItem_Click(object sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog { Filter = "Master System ROM (*.sms)|*.sms" };
            if (dialog.ShowDialog(this) == DialogResult.OK) OpenRom(dialog.FileName);
        }

        private void saveStateMenuItem_Click(object sender, EventArgs e)
        {
            if (_romPath != null) _machine.SaveState(Path.ChangeExtension(_romPath, ".state"));
        }

        private void loadStateMenuItem_Click(object sender, EventArgs e)
        {
            if (_romPath != null) _machine.LoadState(Path.ChangeExtension(_romPath, ".state"));
        }

        private void resetMenuItem_Click(object sender, EventArgs e)
        {
            _machine.Reset();
        }

        private void debuggerMenuItem_Click(object sender, EventArgs e)
        {
            new DebuggerForm(_machine.Cpu, _machine.MemoryBus, this).Show();
        }

        private void WelranoForm1_FormClosed(object sender, FormClosedEventArgs e)
        {
            StopEmulator();
            CloseCartridge();
        }

        /// <summary>
        /// The container holds the emulation timer, so disposing it also stops the ticks.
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
        /// Builds the menu and the 2x picture and wires their events. The timer stays off until a
        /// cartridge is opened.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            mainMenu = new MenuStrip();
            fileMenu = new ToolStripMenuItem();
            openRomMenuItem = new ToolStripMenuItem();
            saveStateMenuItem = new ToolStripMenuItem();
            loadStateMenuItem = new ToolStripMenuItem();
            emulationMenu = new ToolStripMenuItem();
            resetMenuItem = new ToolStripMenuItem();
            toolsMenu = new ToolStripMenuItem();
            debuggerMenuItem = new ToolStripMenuItem();
            picScreen = new PictureBox();
            emulationTimer = new System.Windows.Forms.Timer(components);
            mainMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picScreen).BeginInit();
            SuspendLayout();
            // 
            // mainMenu
            // 
            mainMenu.Items.AddRange(new ToolStripItem[] { fileMenu, emulationMenu, toolsMenu });
            mainMenu.Location = new Point(0, 0);
            mainMenu.Name = "mainMenu";
            mainMenu.Size = new Size(512, 24);
            mainMenu.TabIndex = 0;
            // 
            // fileMenu
            // 
            fileMenu.DropDownItems.AddRange(new ToolStripItem[] { openRomMenuItem, saveStateMenuItem, loadStateMenuItem });
            fileMenu.Name = "fileMenu";
            fileMenu.Text = "File";
            // 
            // openRomMenuItem
            // 
            openRomMenuItem.Name = "openRomMenuItem";
            openRomMenuItem.Text = "Open ROM...";
            openRomMenuItem.Click += openRomMenuItem_Click;
            // 
            // saveStateMenuItem
            // 
            saveStateMenuItem.Name = "saveStateMenuItem";
            saveStateMenuItem.Text = "Save State";
            saveStateMenuItem.Click += saveStateMenuItem_Click;
            // 
            // loadStateMenuItem
            // 
            loadStateMenuItem.Name = "loadStateMenuItem";
            loadStateMenuItem.Text = "Load State";
            loadStateMenuItem.Click += loadStateMenuItem_Click;
            // 
            // emulationMenu
            // 
            emulationMenu.DropDownItems.AddRange(new ToolStripItem[] { resetMenuItem });
            emulationMenu.Name = "emulationMenu";
            emulationMenu.Text = "Emulation";
            // 
            // resetMenuItem
            // 
            resetMenuItem.Name = "resetMenuItem";
            resetMenuItem.Text = "Reset";
            resetMenuItem.Click += resetMenuItem_Click;
            // 
            // toolsMenu
            // 
            toolsMenu.DropDownItems.AddRange(new ToolStripItem[] { debuggerMenuItem });
            toolsMenu.Name = "toolsMenu";
            toolsMenu.Text = "Tools";
            // 
            // debuggerMenuItem
            // 
            debuggerMenuItem.Name = "debuggerMenuItem";
            debuggerMenuItem.Text = "Debugger";
            debuggerMenuItem.Click += debuggerMenuItem_Click;
            // 
            // picScreen
            // 
            picScreen.Location = new Point(0, 24);
            picScreen.Name = "picScreen";
            picScreen.Size = new Size(512, 384);
            picScreen.SizeMode = PictureBoxSizeMode.StretchImage;
            picScreen.TabIndex = 1;
            picScreen.TabStop = false;
            // 
            // emulationTimer
            // 
            emulationTimer.Interval = 16;
            emulationTimer.Tick += emulationTimer_Tick;
            // 
            // WelranoForm1
            // 
            ClientSize = new Size(512, 408);
            Controls.Add(picScreen);
            Controls.Add(mainMenu);
            KeyPreview = true;
            MainMenuStrip = mainMenu;
            Name = "WelranoForm1";
            Text = "Master System";
            KeyDown += WelranoForm1_KeyDown;
            KeyUp += WelranoForm1_KeyUp;
            FormClosed += WelranoForm1_FormClosed;
            mainMenu.ResumeLayout(false);
            mainMenu.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picScreen).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
