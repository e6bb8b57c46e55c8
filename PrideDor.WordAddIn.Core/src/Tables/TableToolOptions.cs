using System;

namespace PrideDor.WordAddIn.Core.Tables
{
    /// <summary>
    /// Defaults apply only to the fields the chosen action uses; Validate checks just the fields
    /// for that action.
    /// </summary>
    public sealed class TableToolOptions
    {
        public TableToolAction Action { get; set; }
        public string FontName { get; set; } = "宋体";
        public float FontSize { get; set; } = 12f;
        public float HeightCentimeters { get; set; } = 1f;
        public int CenterLineThreshold { get; set; } = 2;
        public bool CopyParagraph { get; set; }
        public bool ClearIndents { get; set; } = true;
        public bool CopyBordersAndShading { get; set; } = true;
        public bool CopyFont { get; set; } = true;
        public bool CopyAlignment { get; set; }

        public void Validate()
        {
            // An unset or cast value outside the enum is rejected before any per-action check.
            if (!Enum.IsDefined(typeof(TableToolAction), Action))
            {
                throw new ArgumentException("请选择表格操作。");
            }

            if (Action == TableToolAction.SetFont)
            {
                // NaN fails every comparison, so it needs its own test to be rejected.
                if (string.IsNullOrWhiteSpace(FontName) ||
                    FontSize < 1f || FontSize > 200f || float.IsNaN(FontSize))
                {
                    throw new ArgumentException("请填写字体名称，并使用 1～200 磅的字号。");
                }
            }

            if (Action == TableToolAction.SmartAlign)
            {
                if (CenterLineThreshold < 1 || CenterLineThreshold > 3)
                {
                    throw new ArgumentException("智能对齐的行数阈值为 1～3。");
                }
            }

            if (Action == TableToolAction.LockHeight)
            {
                if (HeightCentimeters <= 0f || HeightCentimeters > 20f || float.IsNaN(HeightCentimeters))
                {
                    throw new ArgumentException("固定行高应大于 0，且不超过 20 厘米。");
                }
            }

            // Unify format with no category ticked would do nothing, so it is refused.
            if (Action == TableToolAction.UnifyFormat &&
                !CopyBordersAndShading && !CopyFont && !CopyAlignment && !CopyParagraph)
            {
                throw new ArgumentException("请至少勾选一类需要统一的格式。");
            }
        }

        /// <summary>
        /// The threshold is clamped to 1..3 here too, so an unvalidated value still behaves; with
        /// threshold 2 a cell of 2 lines is centred and 3 lines is not.
        /// </summary>
        public static bool ShouldCenter(int renderedLines, int threshold)
        {
            return renderedLines <= Math.Max(1, Math.Min(3, threshold));
        }
    }
}
