using System.Text;

namespace DraroNia.Portable.Messages
{
    /// <summary>
    /// A command sent to the tool over its serial port.
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// The command as it goes on the wire: its name in ASCII. The tool's framing is not in the
        /// sources, so nothing is added to it.
        /// </summary>
        public virtual byte[] ToBytes() => Encoding.ASCII.GetBytes(GetType().Name);

        public override string ToString() => GetType().Name;
    }
}

namespace DraroNia.Portable.Messages.Subtypes
{
    /// <summary>
    /// The PK command, sent before the update files to a tool that is updated with PK (the 884 Mini).
    /// </summary>
    public sealed class PK : Message
    {
    }
}
