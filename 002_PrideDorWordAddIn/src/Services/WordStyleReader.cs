namespace PrideDor.WordAddIn.Services;

internal sealed partial class WordStyleReader
{
}
