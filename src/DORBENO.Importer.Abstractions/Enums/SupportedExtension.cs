/*
 * Names file extensions in mixed letter case (PDF but xls), which case-sensitive name parsing must
 * match.
 */
namespace DORBENO.Importer.Abstractions.Enums;

public enum SupportedExtension
{
    PDF,
    XML,
    TXT,
    DOC,
    DOCX,
    DOCM,
    DOT,
    DOTX,
    DOTM,
    xls,
    xlsx,
    PPTX,
    jpg,
    jpeg,
    png,
    TIF,
    TIFF,
    GIF,
    BMP
}
