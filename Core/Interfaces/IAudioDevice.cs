namespace Core.Interfaces
{
    /// <summary>
    /// Interface for presenting audio samples to an output device.
    /// </summary>
    public interface IAudioDevice
    {
        /// <summary>
        /// Adds a single 32-bit float audio sample (PCM, 44.1kHz, mono) to the audio device queue.
        /// </summary>
        /// <param name="sample">Audio sample value from -1.0 to 1.0.</param>
        void AddSample(float sample);
    }
}
