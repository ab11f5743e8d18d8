/*
 * Classifies an attached file by its name's extension and its MIME type, then derives a short
 * badge label and a hex card color from that classification. Ext normalizes the extension for both
 * Of and Label. Label uses Of only when no usable extension exists, and Color maps the kind that
 * Of returns. All members are static and hold no state.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class FileMessage
{

    /// <summary>Rodzaj dokumentu wedle rozszerzenia i MIME — decyduje o ikonie i podglądzie.</summary>
    public enum DocKind { Pdf, Image, Video, Audio, Text, Csv, Word, Excel, PowerPoint, Archive, Other }

    /// <summary>
    /// Klasyfikacja nie tylko po MIME: serwer często zwraca „application/octet-stream" dla PDF-a,
    /// więc liczy się też rozszerzenie nazwy pliku.
    /// </summary>
    public static class DocKinds
    {
        // Rozszerzenie (1–5 znaków, małymi literami) albo pusty napis.
        public static string Ext(string? name)
        {
            var e = Path.GetExtension(name ?? "").TrimStart('.').ToLowerInvariant();
            // An empty extension or one longer than five characters gives "", so "data.backup"
            // counts as having no extension.
            return e.Length is > 0 and <= 5 ? e : "";
        }

        public static DocKind Of(string? name, string? type)
        {
            // A null type becomes "", so only the extension checks can match.
            type = (type ?? "").ToLowerInvariant();
            var ext = Ext(name);
            // Checks run in order and the first match wins, so "a.pdf" sent as
            // "application/octet-stream" still gives Pdf.
            if (type == "application/pdf" || ext == "pdf") return DocKind.Pdf;
            // An "image/svg+xml" type skips Image; "x.svg" then reaches Other.
            if (type.StartsWith("image/") && !type.StartsWith("image/svg")) return DocKind.Image;
            if (type.StartsWith("video/")) return DocKind.Video;
            if (type.StartsWith("audio/")) return DocKind.Audio;
            // This runs before the Text check, so "a.csv" typed "text/plain" gives Csv.
            if (ext == "csv" || type == "text/csv") return DocKind.Csv;
            if (ext is "txt" or "log" or "ini" or "yml" or "md" or "json" or "yaml" || type.StartsWith("text/plain") || type == "application/json")
                return DocKind.Text;
            if (ext is "doc" or "docx" or "odt" or "rtf") return DocKind.Word;
            if (ext is "xls" or "xlsx" or "ods") return DocKind.Excel;
            if (ext is "ppt" or "pptx" or "odp") return DocKind.PowerPoint;
            if (ext is "zip" or "rar" or "7z" or "gz" or "tar") return DocKind.Archive;
            return DocKind.Other;
        }

        public static string Label(string? name, string? type)
        {
            var ext = Ext(name);
            // "report.docx" gives "DOCX"; a name without a usable extension gets "PDF" or "TXT"
            // from the kind, or "PLIK" otherwise.
            if (ext.Length > 0) return ext.ToUpperInvariant();
            return Of(name, type) switch { DocKind.Pdf => "PDF", DocKind.Text => "TXT", _ => "PLIK" };
        }

        /// <summary>Kolor kartki wg formatu — identyfikacja od razu (Word niebieski, Excel zielony, PDF cegła itd.).</summary>
        public static string Color(DocKind k) => k switch
        {
            DocKind.Pdf        => "#E07A7A",
            DocKind.Word       => "#2B6CDB",
            DocKind.Excel      => "#1E9E5A",
            DocKind.PowerPoint => "#E8772E",
            DocKind.Archive    => "#7A8494",
            DocKind.Image      => "#6FB7C9",
            DocKind.Video or DocKind.Audio => "#8B5CF6",
            _                  => "#5B6B80",
        };
    }
}
