/*
 * Names the part of the current table to act on: a cell, a row or a column.
 */
using System.IO.Compression;
using Word = Microsoft.Office.Interop.Word;

namespace PrideDor.WordAddIn.Services
{
    internal enum CurrentTableSelectionPart
    {
        Cell,
        Row,
        Column
    }
}
