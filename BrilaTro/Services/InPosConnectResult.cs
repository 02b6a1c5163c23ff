/*
 * Holds whether a POS connection attempt succeeded, plus a message.
 */
namespace BrilaTro.Services
{
    public sealed class InPosConnectResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }
}
