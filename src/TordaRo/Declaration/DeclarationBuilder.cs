using System;
using System.Collections.Generic;
using TordaRo.Core;
using TordaRo.Erp;

namespace TordaRo.Declaration
{
    /// <summary>Μια γραμμή του εντύπου ΦΣΑ: ένας κωδικός με το σύνολο των παραστατικών του.</summary>
    internal sealed class DeclarationLine
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public List<string> DocumentNumbers { get; } = new List<string>();
    }

    internal static class DeclarationBuilder
    {
        public static void ApplyCodes(List<ErpDocument> documents, AppSettings settings) { throw new NotImplementedException(); }
        public static void MarkDuplicates(List<ErpDocument> documents) { throw new NotImplementedException(); }
        public static List<DeclarationLine> Build(List<ErpDocument> documents, AppSettings settings) { throw new NotImplementedException(); }
    }

    internal static class FsaCodeCatalog
    {
        public static int SortKey(string code) { throw new NotImplementedException(); }
        public static string NameOf(string code, AppSettings settings) { throw new NotImplementedException(); }
    }
}
