/*
 * Holds one Word table with its number, display label and selection flags, and ToString supplies
 * the shown label. Dispose passes the table to ComRelease.Final and clears the property.
 */
using Microsoft.Office.Interop.Word;
using System;

namespace PrideDor.WordAddIn.Services
{
    internal sealed class TableToolEntry : IDisposable
    {
        internal Table Table { get; set; }
        internal int Number { get; set; }
        internal bool InOriginalSelection { get; set; }
        internal bool IsCurrent { get; set; }
        internal string Label { get; set; }

        public override string ToString()
        {
            return Label;
        }

        public void Dispose()
        {
            ComRelease.Final(Table);
            Table = null;
        }
    }
}
