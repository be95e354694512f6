namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Chooses the timeouts and retries of an exchange and what the ECR returns for the journal commands.
    /// </summary>
    public enum CommunicationMode
    {
        /// <summary>
        /// Default is a member like the others; default(CommunicationMode) is Offline.
        /// </summary>
        Offline,
        Online,
        DirectID,
        Tcp,
        Text,
        Default,
        Remote,
        FMandRAM256KB
    }
}
