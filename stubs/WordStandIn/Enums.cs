// Stand-in for Word's and Office's enumerations: only the members the add-in names, with Word's values.
namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsAll = -1 }
    public enum WdAutoFitBehavior { wdAutoFitContent = 1, wdAutoFitWindow = 2 }
    public enum WdBorderType { wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4, wdBorderHorizontal = -5, wdBorderVertical = -6 }
    public enum WdBreakType { wdPageBreak = 7 }
    public enum WdBuiltinStyle
    {
        wdStyleNormal = -1, wdStyleHeading1 = -2, wdStyleHeading2 = -3, wdStyleHeading3 = -4, wdStyleHeading4 = -5,
        wdStyleHeading5 = -6, wdStyleHeading6 = -7, wdStyleHeading7 = -8, wdStyleHeading8 = -9, wdStyleHeading9 = -10,
        wdStyleTitle = -63, wdStyleSubtitle = -75, wdStyleTableLightGrid = -160
    }
    public enum WdCellVerticalAlignment { wdCellAlignVerticalTop = 0, wdCellAlignVerticalCenter = 1, wdCellAlignVerticalBottom = 3 }
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdColor { wdColorAutomatic = -16777216 }
    public enum WdConstants { wdUndefined = 9999999 }
    public enum WdEditorType { wdEditorEveryone = -1 }
    public enum WdFieldType { wdFieldIndex = 8, wdFieldTOC = 13, wdFieldTOA = 73 }
    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1 }
    public enum WdGoToDirection { wdGoToFirst = 1, wdGoToLast = -1, wdGoToNext = 2, wdGoToPrevious = 3 }
    public enum WdGoToItem { wdGoToPage = 1, wdGoToHeading = 11 }
    public enum WdInformation
    {
        wdActiveEndAdjustedPageNumber = 1, wdActiveEndPageNumber = 3, wdNumberOfPagesInDocument = 4,
        wdVerticalPositionRelativeToPage = 6, wdWithInTable = 12
    }
    public enum WdInlineShapeType { wdInlineShapePicture = 3, wdInlineShapeLinkedPicture = 4 }
    public enum WdLineStyle { wdLineStyleNone = 0, wdLineStyleSingle = 1 }
    public enum WdLineWidth
    {
        wdLineWidth025pt = 2, wdLineWidth050pt = 4, wdLineWidth075pt = 6, wdLineWidth100pt = 8, wdLineWidth150pt = 12,
        wdLineWidth225pt = 18, wdLineWidth300pt = 24, wdLineWidth450pt = 36, wdLineWidth600pt = 48
    }
    public enum WdListType { wdListNoNumbering = 0, wdListBullet = 2, wdListSimpleNumbering = 3 }
    public enum WdNumberType { wdNumberParagraph = 1 }
    public enum WdOrganizerObject { wdOrganizerObjectStyles = 0 }
    public enum WdOrientation { wdOrientPortrait = 0, wdOrientLandscape = 1 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2, wdAlignParagraphJustify = 3 }
    public enum WdPreferredWidthType { wdPreferredWidthAuto = 1, wdPreferredWidthPercent = 2, wdPreferredWidthPoints = 3 }
    public enum WdRecoveryType { wdFormatOriginalFormatting = 16 }
    public enum WdProtectionType { wdNoProtection = -1, wdAllowOnlyReading = 3 }
    public enum WdRelativeHorizontalPosition { wdRelativeHorizontalPositionMargin = 0, wdRelativeHorizontalPositionPage = 1, wdRelativeHorizontalPositionColumn = 2 }
    public enum WdRelativeVerticalPosition { wdRelativeVerticalPositionMargin = 0, wdRelativeVerticalPositionPage = 1, wdRelativeVerticalPositionParagraph = 2 }
    public enum WdRevisionType
    {
        wdNoRevision = 0, wdRevisionInsert = 1, wdRevisionDelete = 2, wdRevisionProperty = 3, wdRevisionParagraphProperty = 10,
        wdRevisionSectionProperty = 12, wdRevisionTableProperty = 14
    }
    public enum WdRowAlignment { wdAlignRowLeft = 0, wdAlignRowCenter = 1, wdAlignRowRight = 2 }
    public enum WdRowHeightRule { wdRowHeightAuto = 0, wdRowHeightAtLeast = 1, wdRowHeightExactly = 2 }
    public enum WdRulerStyle { wdAdjustNone = 0 }
    public enum WdSaveFormat { wdFormatXMLDocument = 12 }
    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdSaveChanges = -1 }
    public enum WdSelectionType { wdNoSelection = 0, wdSelectionIP = 1, wdSelectionNormal = 2, wdSelectionInlineShape = 7, wdSelectionShape = 8 }
    public enum WdStatistic { wdStatisticLines = 1, wdStatisticPages = 2 }
    public enum WdStoryType { wdMainTextStory = 1, wdTextFrameStory = 5 }
    public enum WdStyleType { wdStyleTypeParagraph = 1, wdStyleTypeCharacter = 2, wdStyleTypeTable = 3, wdStyleTypeList = 4, wdStyleTypeLinked = 6 }
    public enum WdTextureIndex { wdTextureNone = 0 }
    public enum WdUnderline { wdUnderlineNone = 0, wdUnderlineSingle = 1 }
    public enum WdWrapType { wdWrapSquare = 0, wdWrapInline = 7 }
    public enum WdOutlineLevel { wdOutlineLevel1 = 1 }
    public enum WdLineSpacing { wdLineSpaceSingle = 0, wdLineSpace1pt5 = 1, wdLineSpaceDouble = 2, wdLineSpaceAtLeast = 3, wdLineSpaceExactly = 4, wdLineSpaceMultiple = 5 }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
    public enum MsoShapeType { msoPicture = 13, msoLinkedPicture = 11 }
    public enum MsoPictureColorType { msoPictureGrayscale = 2 }
    public enum MsoCTPDockPosition { msoCTPDockPositionRight = 2 }
}
