namespace MeltaVio
{
    /// <summary>
    /// The tab page for the discounts of the ECR.
    /// </summary>
    class DiscountTabPage : SybedorGridTabPage
    {
        public const string ReadCommand = "Read4";
        public const string WriteCommand = "Write4";

        /// <summary>
        /// Hands the title and both command IDs to the base grid page.
        /// </summary>
        public DiscountTabPage()
            : base("Discount", ReadCommand, WriteCommand)
        {
        }
    }
}
