/*
 * Immutable outcome of checking an import: validity, signing, file count and bytes, plus errors
 * and warnings.
 */
namespace Bootstrapper.Models;

public record ModuleImportResult(
    string Token,
    string SourceName,
    bool IsValid,
    string? Version,
    bool IsSigned,
    string? Signer,
    int FileCount,
    long TotalBytes,
    List<string> Errors,
    List<string> Warnings);
