namespace MeltaVio
{
    /// <summary>
    /// The tab page for the configuration parameters of the ECR.
    /// </summary>
    class ConfigurationTabPage : SybedorGridTabPage
    {
        /// <summary>
        /// Both IDs and the title are handed to the base grid page. The read and write IDs share
        /// the suffix 1.
        /// </summary>
        public const string ReadCommand = "Read1";
        public const string WriteCommand = "Write1";

        public ConfigurationTabPage()
            : base("Configuration", ReadCommand, WriteCommand)
        {
        }
    }
}
