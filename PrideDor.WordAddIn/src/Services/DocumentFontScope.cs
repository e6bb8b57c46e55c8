/*
 * Three reaches for font work: the selection, the main body, or the body together with tables.
 */
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal enum DocumentFontScope
    {
        Selection,
        MainBody,
        MainBodyAndTables
    }
}
