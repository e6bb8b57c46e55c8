namespace PrideDor.WordAddIn.Core.Styles
{
    /// <summary>
    /// Mutable record of one style's properties; StyleComparison and the workflow snapshot both
    /// list every property by hand and must stay in step with it.
    /// </summary>
    public sealed class StyleDefinition
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string FontNameAscii { get; set; }
        public string FontNameFarEast { get; set; }
        public float FontSize { get; set; }
        /// <summary>
        /// These integer flags are compared as raw values, so two different non-false values count
        /// as a mismatch.
        /// </summary>
        public int Bold { get; set; }
        public int Italic { get; set; }
        public int FontColor { get; set; }
        public int Underline { get; set; }
        public int Alignment { get; set; }
        public float LeftIndent { get; set; }
        public float RightIndent { get; set; }
        public float FirstLineIndent { get; set; }
        public float LineSpacing { get; set; }
        public int LineSpacingRule { get; set; }
        public float SpaceBefore { get; set; }
        public float SpaceAfter { get; set; }
        public int KeepWithNext { get; set; }
        public int KeepTogether { get; set; }
        public int PageBreakBefore { get; set; }
        public int WidowControl { get; set; }
        public bool QuickStyle { get; set; }
        public int Priority { get; set; }
        public bool Visibility { get; set; }
    }
}
