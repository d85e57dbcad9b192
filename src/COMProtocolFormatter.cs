/*
 * Finds the next frame in the byte window described by FormatArgs and reports where parsing should
 * resume.
 */
using Mirorel.Enterprise;

namespace Mirorel.KC501.Studio
{
    public class COMProtocolFormatter
    {
        public static COMProtocol Deserialize(FormatArgs args)
        {
            if (args == null || args.Data == null || args.Data.Length == 0 || args.Available == 0)
            {
                return null;
            }

            int nextIndex = args.Offset;
            COMProtocol protocol = COMProtocol.Deserialize(args.Data, args.Offset, args.Available, out nextIndex);
            // A skipped stray byte or bad frame is passed over here, so a whole frame behind it
            // is still found in this call.
            int start = args.Offset;
            while (protocol == null && nextIndex > start && nextIndex < args.Offset + args.Available)
            {
                start = nextIndex;
                protocol = COMProtocol.Deserialize(args.Data, start, args.Offset + args.Available - start, out nextIndex);
            }
            // With no frame, NextPackageOffset points at the marker of a partial frame so later
            // bytes can complete it, or past the end when every byte was skipped, and Continue
            // asks for more data.
            if (protocol == null)
            {
                args.Continue = true;
                args.NextPackageOffset = nextIndex;
                return null;
            }
            else
            {
                args.Message = protocol;
                // Continue stays true when bytes remain after this frame: for a 20-byte window
                // with a 9-byte frame at its start, NextPackageOffset is Offset + 9 and Continue
                // is true.
                args.Continue = args.Available > nextIndex - args.Offset;
                args.NextPackageOffset = nextIndex;

                return protocol;
            }
        }
    }
}
