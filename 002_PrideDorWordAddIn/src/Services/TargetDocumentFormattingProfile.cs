using Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class TargetDocumentFormattingProfile
    {
        internal float BodyFontSize { get; set; }
        internal TargetTableFormattingProfile Table { get; set; }
        internal TargetImageFormattingProfile Image { get; set; }
    }
}
