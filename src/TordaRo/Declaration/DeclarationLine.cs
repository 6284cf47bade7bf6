namespace TordaRo.Declaration
{
    /// <summary>Μια γραμμή του εντύπου ΦΣΑ: ένας κωδικός με το σύνολο των παραστατικών του.</summary>
    internal sealed class DeclarationLine
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        /// <summary>Οι αριθμοί των παραστατικών της γραμμής, χωρισμένοι με κόμμα.</summary>
        public string DocumentNumbers { get; set; }
    }
}
