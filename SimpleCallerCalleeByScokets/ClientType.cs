namespace SimpleCallerCalleeByScokets
{
    /// <summary>
    /// Who is chatting with whom; sent as one byte in the self introduction.
    /// </summary>
    public enum ClientType : byte
    {
        NormalClient
    }
}
