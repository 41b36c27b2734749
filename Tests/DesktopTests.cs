/*
 * Exercises the main window and the debugger the way a user reaches them. Each test writes a
 * cartridge image to its own temporary folder and opens it in a shown window. It then drives
 * frames with RunOneFrame, the key handlers or menu clicks, and reads the machine through the
 * window's _machine field. OpenRom starts the timer, but only the first test pumps messages, so
 * elsewhere frames run only when a test calls RunOneFrame.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Desktop;
using Xunit;
using static Tests.TestRom;

namespace Tests;

/// <summary>
/// The main window's and the debugger's jobs, run through the windows themselves on cartridge
/// files the tests write.
/// </summary>
public class DesktopTests
{
    /// <summary>
    /// Reads the joypad into C000 every frame, and increments a battery RAM counter at 8000
    /// once at start, copying it to C001.
    /// </summary>
    private static readonly byte[] JoypadAndCounter =
    {
        0x3E, 0x08, 0x32, 0xFC, 0xFF, 0x21, 0x00, 0x80, 0x34, 0x7E, 0x32, 0x01, 0xC0, 0xAF, 0x32, 0xFC, 0xFF,
        0xDB, 0xDC, 0x32, 0x00, 0xC0, 0x18, 0xF9
    };

    private static string WriteRom(params byte[] code)
    {
        // A fresh folder per cartridge keeps the .sav, .wav and .state files named after game.sms
        // apart between tests.
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "game.sms");
        File.WriteAllBytes(path, TestRom.Image(code));
        return path;
    }

    private static WelranoForm1 OpenWindow(string romPath)
    {
        var form = new WelranoForm1();
        form.Show();
        form.OpenRom(romPath);
        return form;
    }

    private static void ClickMenu(WelranoForm1 form, string name)
    {
        // Searches only the drop-down items of each top-level menu, by item name; Single throws
        // when the name matches none or several.
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
            .SelectMany(menu => menu.DropDownItems.OfType<ToolStripItem>())
            .Single(item => item.Name == name).PerformClick();
    }

    private static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true).Single();
    }

    [Fact]
    public void OpenedCartridgeRunsAtSixtyFramesASecond()
    {
        using var form = OpenWindow(WriteRom(JrSelf1, JrSelf2));
        // DoEvents lets timer ticks run. At 60 frames a second, 1.5 s owes 90 frames, and the
        // range allows for ticks that come late or early.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 1500) Application.DoEvents();

        Assert.True(form.IsRunning);
        Assert.InRange(form.TotalFrameCount, 75, 105);
    }

    [Fact]
    public void EachFrameIsShownInTheWindow()
    {
        // Display on, color 0 red: every pixel of the background is red.
        using var form = OpenWindow(WriteRom(TestRom.Join(TestRom.VdpWrite(0x8140), TestRom.VdpWrite(0xC000, 0x03), new byte[] { JrSelf1, JrSelf2 })));
        // The first frame's top lines can be drawn before the program's writes land, so the second
        // frame is the one checked.
        form.RunOneFrame();
        form.RunOneFrame();

        var picture = (Bitmap)Find<PictureBox>(form, "picScreen").Image;
        Assert.Equal(Color.FromArgb(255, 255, 0, 0), picture.GetPixel(200, 150));
    }

    [Fact]
    public void ArrowsZAndXDriveJoypadOneActiveLow()
    {
        using var form = OpenWindow(WriteRom(JoypadAndCounter));
        form.WelranoForm1_KeyDown(form, new KeyEventArgs(Keys.Right));
        form.WelranoForm1_KeyDown(form, new KeyEventArgs(Keys.Z));
        form.WelranoForm1_KeyDown(form, new KeyEventArgs(Keys.A));
        form.RunOneFrame();
        var pressed = form._machine.MemoryBus.Read(0xC000);
        form.WelranoForm1_KeyUp(form, new KeyEventArgs(Keys.Right));
        form.WelranoForm1_KeyDown(form, new KeyEventArgs(Keys.X));
        form.WelranoForm1_KeyDown(form, new KeyEventArgs(Keys.Up));
        form.RunOneFrame();

        // Starting from all released (0xFF), pressing Right (0x08) and Z (0x10) gives 0xE7, and A
        // changes nothing. Releasing Right and pressing X (0x20) and Up (0x01) then gives 0xCE.
        Assert.Equal(0xE7, pressed);
        Assert.Equal(0xCE, form._machine.MemoryBus.Read(0xC000));
        using var probe = new KeyProbe();
        Assert.True(probe.TakesAsInput(Keys.Left));
    }

    /// <summary>
    /// Arrow keys reach KeyDown only if the window claims them as input keys.
    /// </summary>
    private sealed class KeyProbe : WelranoForm1
    {
        public bool TakesAsInput(Keys key) => IsInputKey(key);
    }

    [Fact]
    public void SoundIsWrittenToTheCartridgesWaveFile()
    {
        var romPath = WriteRom(0x3E, 0x90, 0xD3, 0x7F, JrSelf1, JrSelf2);
        using (var form = OpenWindow(romPath))
        {
            form.RunOneFrame();
            form.RunOneFrame();
            // Close raises FormClosed, which closes the cartridge and disposes the sound file so
            // its header sizes are written before the file is read.
            form.Close();
        }

        var wave = File.ReadAllBytes(Path.ChangeExtension(romPath, ".wav"));
        // The data size sits at byte 42 and the header is 46 bytes. At 4 bytes per sample, two
        // frames of 44100 / 60 = 735 samples give about 1470.
        var dataSize = System.BitConverter.ToInt32(wave, 42);
        Assert.Equal(wave.Length - 46, dataSize);
        Assert.InRange(dataSize / 4, 2 * 735, 2 * 737);
    }

    [Fact]
    public void BatteryRamIsSavedOnSwitchAndCloseAndLoadedOnOpen()
    {
        var romPath = WriteRom(JoypadAndCounter);
        var otherPath = WriteRom(JrSelf1, JrSelf2);
        using (var form = OpenWindow(romPath))
        {
            // Traced through the counter: the first run leaves it at 0x00, as MachineTests also
            // expects, and the switch saves it. Reopening loads it and the next frame makes 0x01.
            // Close saves that, and the new window reaches 0x02.
            form.RunOneFrame();
            form.OpenRom(otherPath);
            Assert.True(File.Exists(Path.ChangeExtension(romPath, ".sav")));
            form.OpenRom(romPath);
            form.RunOneFrame();
            Assert.Equal(0x01, form._machine.MemoryBus.Read(0xC001));
            form.Close();
        }

        using var again = OpenWindow(romPath);
        again.RunOneFrame();
        Assert.Equal(0x02, again._machine.MemoryBus.Read(0xC001));
    }

    [Fact]
    public void StateIsSavedAndLoadedFromTheMenu()
    {
        var romPath = WriteRom(0x21, 0x00, 0xC0, 0x34, 0x18, 0xFD);
        using var form = OpenWindow(romPath);
        form.RunOneFrame();
        var counter = form._machine.MemoryBus.Read(0xC000);
        ClickMenu(form, "saveStateMenuItem");
        // The frame run after saving is undone by the load, so C000 is back to the value read
        // right after the save.
        form.RunOneFrame();
        ClickMenu(form, "loadStateMenuItem");

        Assert.True(File.Exists(Path.ChangeExtension(romPath, ".state")));
        Assert.Equal(counter, form._machine.MemoryBus.Read(0xC000));
    }

    [Fact]
    public void ResetFromTheMenuRestartsTheProcessor()
    {
        using var form = OpenWindow(WriteRom(0x00, JrSelf1, JrSelf2));
        form.RunOneFrame();
        ClickMenu(form, "resetMenuItem");
        Assert.Equal(0x0000, form._machine.Cpu.PC);
        Assert.Equal(0, form._machine.Cpu.TotalTStates);
    }

    /// <summary>
    /// Opens the debugger from the Tools menu, as a user does.
    /// </summary>
    private static DebuggerForm OpenDebugger(WelranoForm1 form)
    {
        ClickMenu(form, "debuggerMenuItem");
        return Application.OpenForms.OfType<DebuggerForm>().Last();
    }

    [Fact]
    public void DebuggerShowsRegistersMemoryStackDisassemblySoundAndFrames()
    {
        // LD SP,DFF0; LD A,9A; OUT (7F),A; LD HL,1234; PUSH HL; LD (C000),A; JR $
        using var form = OpenWindow(WriteRom(0x31, 0xF0, 0xDF, 0x3E, 0x9A, 0xD3, 0x7F, 0x21, 0x34, 0x12, 0xE5, 0x32, 0x00, 0xC0, JrSelf1, JrSelf2));
        form.RunOneFrame();
        using var debugger = OpenDebugger(form);
        var memory = Find<RichTextBox>(debugger, "txtMemoryView");
        var address = Find<TextBox>(debugger, "txtMemoryStart");

        // The memory view follows the address box as its text changes, with no button press, and
        // shows an error text for a non-hex address.
        address.Text = "C000";
        Assert.StartsWith("C000: 9A 00", memory.Text);
        address.Text = "C0G0";
        Assert.Equal("Invalid Hex Address!", memory.Text);
        // PC 000E is the final jump, which loops on itself. The push moved SP from DFF0 to DFEE,
        // the stack list's first entry, and 0x9A set tone 0's volume to 0xA.
        Assert.Equal("PC: 000E", Find<Label>(debugger, "lblPC").Text);
        Assert.Equal("HL: 1234", Find<Label>(debugger, "lblHL").Text);
        Assert.Equal("DFEE: 1234", Find<ListBox>(debugger, "lstStack").Items[0]);
        Assert.Equal(8, debugger.lstDisassembly.Items.Count);
        Assert.Equal("000E: JR 0x000E", debugger.lstDisassembly.Items[0]);
        Assert.Equal("Tone 0: 0x0000  (Vol: 0xA)", Find<Label>(debugger, "lblTone0").Text);
        Assert.Equal("Frames Rendered: 1", Find<Label>(debugger, "lblFrames").Text);
    }

    [Fact]
    public void DebuggerRunAndStopDriveTheMainWindow()
    {
        using var form = OpenWindow(WriteRom(JrSelf1, JrSelf2));
        using var debugger = OpenDebugger(form);
        var run = Find<Button>(debugger, "CpuRun");

        // OpenRom left the window running, so the first click stops it and the second restarts it.
        run.PerformClick();
        Assert.False(form.IsRunning);
        run.PerformClick();
        Assert.True(form.IsRunning);
    }

    [Fact]
    public void DebuggerSetsAndClearsTheBreakpoint()
    {
        using var form = OpenWindow(WriteRom(0x00, 0x00, 0x00, 0x18, 0xFB));
        using var debugger = OpenDebugger(form);
        var text = Find<TextBox>(debugger, "txtBreakpoint");
        var set = Find<Button>(debugger, "btnSetBreakpoint");

        text.Text = "0002";
        set.PerformClick();
        // RunFrame ends early at PC 0002 on the machine's breakpoint, and RunOneFrame then stops
        // the timer because PC equals Breakpoint.
        form.RunOneFrame();
        Assert.Equal((ushort)0x0002, form.Breakpoint);
        Assert.Equal(0x0002, form._machine.Cpu.PC);
        Assert.False(form.IsRunning);

        text.Text = "0xC000";
        // The window's Breakpoint reads the machine's, so null here means frames run without
        // stopping.
        set.PerformClick();
        Assert.Null(form.Breakpoint);
    }

    [Fact]
    public void DebuggerStepExecutesOneInstructionAndDecodesIndexedBitOperations()
    {
        // LD IY,C000; BIT 0,(IY+5); NOP; HALT
        using var form = OpenWindow(WriteRom(0xFD, 0x21, 0x00, 0xC0, 0xFD, 0xCB, 0x05, 0x46, 0x00, 0x76));
        form.StopEmulator();
        using var debugger = OpenDebugger(form);

        Find<Button>(debugger, "btnStep").PerformClick();

        // LD IY,nn takes four bytes, so one step moves PC from 0 to 4. The indexed BIT takes four
        // more, which puts the NOP at 0008.
        Assert.Equal(0x0004, form._machine.Cpu.PC);
        Assert.Equal("0004: BIT 0, (IY+5)", debugger.lstDisassembly.Items[0]);
        Assert.Equal("0008: NOP", debugger.lstDisassembly.Items[1]);
        Assert.Equal("0009: HALT", debugger.lstDisassembly.Items[2]);
    }
}
