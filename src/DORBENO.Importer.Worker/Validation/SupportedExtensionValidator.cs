/*
 * Checks file extensions against the names of the SupportedExtension enum. Configuration values
 * are validated up front and rejected together, while single extensions are tested one at a time.
 */
using DORBENO.Importer.Abstractions.Enums;

namespace DORBENO.Importer.Worker.Validation
{
    public static class SupportedExtensionValidator
    {
        public static void ValidateConfigExtensions(IEnumerable<string> configExtensions)
        {
            var validExtensions = Enum.GetNames(typeof(SupportedExtension))
                .Select(e => e.ToLowerInvariant())
                .ToHashSet();

            // Entries are trimmed and lowercased. Unlike IsSupported, a leading dot is kept, so an
            // entry written with one is reported as invalid.
            var invalidExtensions = configExtensions
                .Select(e => e.Trim().ToLowerInvariant())
                .Where(e => !validExtensions.Contains(e))
                .ToList();

            // All invalid entries are collected before throwing, so the message lists every one.
            if (invalidExtensions.Any())
            {
                var invalidList = string.Join(", ", invalidExtensions);
                throw new InvalidOperationException($"Invalid extension(s) in config: {invalidList}");
            }
        }

        public static bool IsSupported(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            // Strips any leading dots, so ".x" and "x" match the same enum name, and the
            // comparison ignores case.
            var normalizedExt = extension.TrimStart('.').ToLowerInvariant();
            return Enum.GetNames<SupportedExtension>().Contains(normalizedExt, StringComparer.OrdinalIgnoreCase);
        }
    }
}
