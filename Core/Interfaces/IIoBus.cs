namespace Core.Interfaces
{
    /// <summary>
    /// Defines the Input/Output block interface for the SMS virtual machine I/O bus ports.
    /// </summary>
    public interface IIoBus
    {
        /// <summary>
        /// Reads a single byte (8-bits) from the specified port.
        /// </summary>
        byte ReadPort(ushort port);

        /// <summary>
        /// Writes a single byte (8-bits) to the specified port.
        /// </summary>
        void WritePort(ushort port, byte value);
    }
}
