/*
 * Sources for the style of a generated framework: the default, the current document, a saved
 * preset, or a reference file.
 */
namespace PrideDor.WordAddIn.Services
{
    internal enum TenderFrameworkStyleMode
    {
        Default,
        CurrentDocument,
        Preset,
        ReferenceFile
    }
}
