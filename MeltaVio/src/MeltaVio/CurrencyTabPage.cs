namespace MeltaVio
{
    /// <summary>
    /// The tab page for the currencies of the ECR.
    /// </summary>
    class CurrencyTabPage : SybedorGridTabPage
    {
        /// <summary>
        /// Both IDs and the title "Currency" are handed to the base grid page.
        /// </summary>
        public const string ReadCommand = "Read15";
        public const string WriteCommand = "Write15";

        public CurrencyTabPage()
            : base("Currency", ReadCommand, WriteCommand)
        {
        }
    }
}
