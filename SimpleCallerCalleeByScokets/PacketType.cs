namespace SimpleCallerCalleeByScokets
{
    /// <summary>
    /// The first byte of every packet; it tells which fields follow.
    /// </summary>
    public enum PacketType : byte
    {
        Message,
        Error,
        SelfIntroduction,
        FileData,
        InformSocketClosing
    }
}
