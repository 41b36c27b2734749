namespace Core.Interfaces
{
    /// <summary>
    /// Defines the memory interface for the SMS virtual machine.
    /// </summary>
    public interface IMemory
    {
        /// <summary>
        /// Reads a single byte (8-bits) from the specified address.
        /// </summary>
        byte Read(ushort address);

        /// <summary>
        /// Writes a single byte (8-bits) to the specified address.
        /// </summary>
        void Write(ushort address, byte value);

        /// <summary>
        /// Clears the contents of RAM for hardware initialization.
        /// </summary>
        void CleanRAMData();
    }
}
