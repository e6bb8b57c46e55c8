/*
 * Answers layout questions about tables from page numbers and heights, rejecting measurements that
 * aren't usable.
 */
namespace PrideDor.WordAddIn.Core.Health
{
    public static class TablePaginationPolicy
    {
        public static bool SpansPages(int firstPage, int lastPage)
        {
            // A first page of zero or less counts as unknown, so the answer is false.
            return firstPage > 0 && lastPage > firstPage;
        }

        public static bool CanPreventRowSplit(
            float rowHeight,
            float bodyHeight,
            bool simpleLayout,
            bool allowsSplit)
        {
            return simpleLayout && allowsSplit &&
                   IsMeasurement(rowHeight) &&
                   IsMeasurement(bodyHeight) &&
                   rowHeight < bodyHeight - 1f;
        }

        public static bool HasClippingEvidence(float fixedHeight, float minimumContentHeight)
        {
            return IsMeasurement(fixedHeight) &&
                   IsMeasurement(minimumContentHeight) &&
                   minimumContentHeight > fixedHeight + 1f;
        }

        private static bool IsMeasurement(float value)
        {
            // Rejects NaN, infinity, zero, negatives and values of 100000 or more.
            return !float.IsNaN(value) && !float.IsInfinity(value) &&
                   value > 0f && value < 100000f;
        }
    }
}
