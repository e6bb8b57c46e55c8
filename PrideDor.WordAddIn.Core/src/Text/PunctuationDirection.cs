/*
 * Selects which way PunctuationRules converts or counts; CleanupPlanner takes one direction per
 * call.
 */
namespace PrideDor.WordAddIn.Core.Text
{
    public enum PunctuationDirection
    {
        ZhToEn,
        EnToZh
    }
}
