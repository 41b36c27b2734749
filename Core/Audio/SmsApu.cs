/*
 * Update advances the sound chip by Z80 t-states. Every 16 t-states it steps the three tone
 * counters and the noise shift register. Each time a fractional accumulator passes
 * ClockRate/SampleRate (about 81.17 t-states), it mixes the channel polarities and volumes into
 * one DC-filtered float sample for AudioDevice. WritePort7F decodes port bytes into the eight
 * Registers, which both ticking and mixing read.
 */
using System.IO;
using Core.Interfaces;

namespace Core.Audio
{
    /// <summary>
    /// Sega Master System Audio Processing Unit (SN76489 PSG).
    /// Generates 44.1kHz mono 32-bit float samples to the audio device.
    /// </summary>
    public class SmsApu
    {
        public IAudioDevice AudioDevice { get; set; }

        private const double ClockRate = 3579545.0;
        private const int SampleRate = 44100;

        /// <summary>
        /// Index 2c holds tone channel c's period, 2c+1 its attenuation (0 loudest, 15 silent via
        /// VolumeTable), 6 noise control, 7 noise attenuation.
        /// </summary>
        public ushort[] Registers { get; private set; } = new ushort[8];
        /// <summary>
        /// Set by each latch byte; later data bytes without bit 7 target this register.
        /// </summary>
        private int _latchedRegister = 0;

        // Cycle trackers to synchronize ticking
        private double _cyclesPerSample = ClockRate / SampleRate;
        /// <summary>
        /// Subtracting instead of zeroing keeps the remainder so the average rate stays 44100;
        /// after 82 t-states the tracker holds 82 - 81.169 = 0.831.
        /// </summary>
        private double _sampleCycleTracker = 0;
        private int _psgCycleTracker = 0; // Tick every 16 Z80 cycles

        // Channels
        private int[] _counters = new int[4];
        /// <summary>
        /// Output sign of each channel: tone channels flip on counter expiry, noise follows LFSR
        /// bit 0.
        /// </summary>
        private int[] _polarities = new int[] { 1, 1, 1, 1 };
        /// <summary>
        /// Seeded with only bit 15 set and reseeded on each noise control write.
        /// </summary>
        private ushort _lfsr = 0x8000;

        // DC blocking filter state
        private float _previousSample = 0f;
        /// <summary>
        /// Previous filter input and output, carried between samples.
        /// </summary>
        private float _previousFiltered = 0f;

        // Volume table matching hardware logarithmic scale (2dB drop per step)
        private static readonly float[] VolumeTable =
        {
            1.0000f, 0.7943f, 0.6309f, 0.5011f, 0.3981f, 0.3162f, 0.2511f, 0.1995f,
            0.1584f, 0.1258f, 0.1000f, 0.0794f, 0.0630f, 0.0501f, 0.0398f, 0.0000f
        };

        public SmsApu()
        {
            // Default to muted for all channels
            Registers[1] = 15;
            // Odd registers are attenuations, and 15 maps to 0.0, so every channel starts silent.
            Registers[3] = 15;
            Registers[5] = 15;
            Registers[7] = 15;
        }

        /// <summary>
        /// Stepping one t-state at a time interleaves channel ticks and sample outputs in time
        /// order; 160 t-states give 10 channel ticks and one or two samples depending on the
        /// carried remainder.
        /// </summary>
        public void Update(int tStates)
        {
            for (int i = 0; i < tStates; i++)
            {
                _psgCycleTracker++;
                if (_psgCycleTracker >= 16)
                {
                    _psgCycleTracker = 0;
                    TickChannels();
                }

                _sampleCycleTracker++;
                if (_sampleCycleTracker >= _cyclesPerSample)
                {
                    _sampleCycleTracker -= _cyclesPerSample;
                    MixAndOutputSample();
                }
            }
        }

        private void TickChannels()
        {
            // Tone Channels
            for (int c = 0; c < 3; c++)
            {
                _counters[c]--;
                if (_counters[c] <= 0)
                {
                    int reload = Registers[c * 2];
                    // A zero period reloads 0x400; otherwise the counter would stay at or below
                    // zero and toggle every tick. Period 100 toggles every 1600 t-states, a full
                    // cycle of 3200, about 1118.6 Hz.
                    _counters[c] = reload == 0 ? 0x400 : reload;
                    _polarities[c] *= -1;
                }
            }

            // Noise Channel
            _counters[3]--;
            if (_counters[3] <= 0)
            {
                // Modes 0-2 use fixed reloads; mode 3 borrows tone channel 2's period from
                // Registers[4], with 0 treated as 0x400.
                int mode = Registers[6] & 0x03;
                if (mode == 0) _counters[3] = 0x10;
                else if (mode == 1) _counters[3] = 0x20;
                else if (mode == 2) _counters[3] = 0x40;
                else _counters[3] = Registers[4] != 0 ? Registers[4] : 0x400;

                // Bit 2 of the noise control register selects white noise.
                bool isWhite = (Registers[6] & 0x04) != 0;
                int b0 = _lfsr & 0x01;
                int b3 = (_lfsr >> 3) & 0x01;

                // White noise taps bits 0 and 3 (feedback). Periodic noise taps only bit 0.
                int feedback = isWhite ? (b0 ^ b3) : b0;
                // Shift right and insert feedback at bit 15; the new bit 0 sets the noise
                // polarity.
                _lfsr = (ushort)((_lfsr >> 1) | (feedback << 15));

                _polarities[3] = (_lfsr & 0x01) == 1 ? 1 : -1;
            }
        }

        private void MixAndOutputSample()
        {
            // With no device the filter state does not advance.
            if (AudioDevice == null) return;

            float mix = 0f;

            // Mix tone channels
            for (int c = 0; c < 3; c++)
            {
                int period = Registers[c * 2];
                // A period of 0 to 5 contributes a fixed half-volume offset instead of a square
                // wave.
                if (period >= 0 && period <= 5)
                {
                    mix += 0.5f * VolumeTable[Registers[c * 2 + 1]];
                }
                else
                {
                    mix += _polarities[c] * VolumeTable[Registers[c * 2 + 1]];
                }
            }

            // Mix noise channel
            mix += _polarities[3] * VolumeTable[Registers[7]];

            // Four channels each within ±1 sum to at most ±4, so this keeps the mix within ±1.
            mix /= 4.0f;

            // High-pass DC blocker filter
            // y[n] = x[n] - x[n-1] + alpha * y[n-1]
            float alpha = 0.995f;
            // A steady input of 1.0 gives outputs 1.0, 0.995, 0.990 and so on, removing constant
            // offsets such as the fixed tone levels.
            float filteredSample = mix - _previousSample + alpha * _previousFiltered;
            _previousSample = mix;
            _previousFiltered = filteredSample;

            AudioDevice.AddSample(filteredSample);
        }

        public void WritePort7F(byte value)
        {
            // Bit 7 set marks a latch byte: bits 6-4 choose the register, bits 3-0 carry data.
            if ((value & 0x80) != 0)
            {
                // Latch and write Low 4 bits / Volume
                _latchedRegister = (value >> 4) & 0x07;
                int latchedData = value & 0x0F;

                // Odd registers and register 6 take the nibble whole; even tone registers keep
                // bits 4-9 and replace bits 0-3.
                if ((_latchedRegister % 2) != 0 || _latchedRegister == 6)
                {
                    // Volume register
                    Registers[_latchedRegister] = (ushort)latchedData;

                    if (_latchedRegister == 6)
                    {
                        _lfsr = 0x8000; // Reset LFSR on noise control register write
                    }
                }
                else
                {
                    // Tone register low 4 bits
                    Registers[_latchedRegister] = (ushort)((Registers[_latchedRegister] & 0x3F0) | latchedData);
                    if (_latchedRegister == 6)
                    {
                        _lfsr = 0x8000; // Reset LFSR on noise control register write
                    }
                }
            }
            else
            {
                // Data write high 6 bits
                int highData = value & 0x3F;
                // Bits 5-0 become tone bits 9-4; latch 0x8E then data 0x06 gives register 0 = 0x6E
                // = 110.
                if ((_latchedRegister % 2) == 0 && _latchedRegister != 6)
                {
                    // Tone frequency high 6 bits
                    Registers[_latchedRegister] = (ushort)((Registers[_latchedRegister] & 0x00F) | (highData << 4));
                }
                else
                {
                    // Data bits ignored on our volume and white noise registers, but stored
                    Registers[_latchedRegister] = (ushort)(highData & 0x0F);
                }
            }
        }

        /// <summary>
        /// Field order and types must match LoadState exactly.
        /// </summary>
        public void SaveState(BinaryWriter bw)
        {
            for (int i = 0; i < 8; i++) bw.Write(Registers[i]);
            bw.Write(_latchedRegister);
            bw.Write(_sampleCycleTracker);
            bw.Write(_psgCycleTracker);
            for (int i = 0; i < 4; i++)
            {
                bw.Write(_counters[i]);
                bw.Write(_polarities[i]);
            }
            bw.Write(_lfsr);
            bw.Write(_previousSample);
            bw.Write(_previousFiltered);
        }

        /// <summary>
        /// _cyclesPerSample derives from constants, so it is not stored.
        /// </summary>
        public void LoadState(BinaryReader br)
        {
            for (int i = 0; i < 8; i++) Registers[i] = br.ReadUInt16();
            _latchedRegister = br.ReadInt32();
            _sampleCycleTracker = br.ReadDouble();
            _psgCycleTracker = br.ReadInt32();
            for (int i = 0; i < 4; i++)
            {
                _counters[i] = br.ReadInt32();
                _polarities[i] = br.ReadInt32();
            }
            _lfsr = br.ReadUInt16();
            _previousSample = br.ReadSingle();
            _previousFiltered = br.ReadSingle();
        }
    }
}
