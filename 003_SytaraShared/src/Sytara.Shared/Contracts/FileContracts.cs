/*
 * Response record for an uploaded file, giving its id, name, size in bytes, content type and URL.
 */
namespace Sytara.Shared.Contracts;

public sealed record UploadedFileResponse(string Id, string FileName, long SizeBytes, string ContentType, string Url);
