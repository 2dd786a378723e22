/*
 * Status codes stored in each ReadResult; every reader failure picks one per cause.
 */
namespace Versus.Runtime
{
    public enum ReadStatus
    {
        Available, Unsupported, AccessDenied, ProcessExited,
        InvalidAddress, PartialRead, BuildMismatch, InvalidData, Busy, Disposed, Unavailable,
        WaitingForCharacter, PlatformUnavailable
    }
}
