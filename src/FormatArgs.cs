/*
 * COMProtocolFormatter reads Data, Offset and Available and fills Message, Continue and
 * NextPackageOffset.
 */
namespace Mirorel.KC501.Studio
{
    public class FormatArgs
    {
        public byte[] Data { get; set; }
        public int Offset { get; set; }
        public int Available { get; set; }

        public object Message { get; set; }
        public bool Continue { get; set; }
        public int NextPackageOffset { get; set; }
    }
}
