/*
 * Blazor overlay that previews a message attachment, choosing PDF, text or CSV handling from the
 * attachment's file name and content type. On the first render it imports a JS module, focuses the
 * root element and loads the content once. PDFs are opened in JS with a .NET reference so the
 * script can report page changes. Text and CSV are fetched with a size cap, and CSV is split into
 * rows here. Keys map to close, zoom and page navigation. Disposal closes the PDF and releases the
 * module and the reference.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Overlay podglądu pliku w obrębie aplikacji (bez kart/okien). Na podstawie
/// <see cref="FileMessage.DocKinds"/> wybiera rodzaj treści (PDF / media / tekst / tabela CSV / info "pobierz").
/// </summary>
public partial class DocumentViewer : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired] public Message Message { get; set; } = null!;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnDownload { get; set; }

    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _root, _pdfHost;
    private IJSObjectReference? _mod;
    private DotNetObjectReference<DocumentViewer>? _ref;
    private FileMessage.DocKind _kind;
    /// <summary>
    /// Stays null until openPdf succeeds, so zoom, navigation and closePdf do nothing for non-PDF
    /// content.
    /// </summary>
    private int? _pdfId;
    private int _page = 1, _pages;
    private double _scale = 1.0;
    private string? _text, _error;
    private bool _truncated;
    private List<string[]>? _rows;
    /// <summary>
    /// Keeps the content from loading more than once.
    /// </summary>
    private bool _started;

    private static readonly CultureInfo Pl = new("pl-PL");
    /// <summary>
    /// One MiB cap passed to fetchText, which reports whether it cut the text.
    /// </summary>
    private const int MaxText = 1024 * 1024;

    private string SenderName => Chat.GetUser(Message.SenderId)?.DisplayName ?? "";

    protected override void OnParametersSet()
        => _kind = FileMessage.DocKinds.Of(Message.Attachment?.FileName, Message.Attachment?.ContentType);

    /// <summary>
    /// The first call imports the module and caches it in _mod, and later calls reuse it.
    /// </summary>
    private async ValueTask<IJSObjectReference> Mod()
        => _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-docs.js");

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _started) return;
        _started = true;
        var url = Message.Attachment?.Url;
        // A failed focus is ignored so the preview still loads.
        try { await (await Mod()).InvokeVoidAsync("focus", _root); } catch { }

        if (url == null) { _error = "Plik niedostępny"; StateHasChanged(); return; }
        try
        {
            switch (_kind)
            {
                case FileMessage.DocKind.Pdf:
                    // Lets the script call OnPage. It is kept in a field so DisposeAsync can
                    // release it.
                    _ref = DotNetObjectReference.Create(this);
                    var r = await (await Mod()).InvokeAsync<PdfOpen>("openPdf", _pdfHost, url, _ref);
                    _pdfId = r.Id; _pages = r.Pages; _scale = r.Scale;
                    break;
                case FileMessage.DocKind.Text:
                case FileMessage.DocKind.Csv:
                    var t = await (await Mod()).InvokeAsync<TextResult>("fetchText", url, MaxText);
                    _text = t.Text ?? ""; _truncated = t.Truncated;
                    // CSV rows come from the already capped text, so a truncated file gives
                    // partial rows.
                    if (_kind == FileMessage.DocKind.Csv) _rows = ParseCsv(_text);
                    break;
            }
        }
        catch { _error = "Nie udało się wczytać podglądu."; }
        // OnAfterRenderAsync does not re-render by itself, so the loaded state or error needs this
        // call to appear.
        StateHasChanged();
    }

    [JSInvokable]
    public void OnPage(int page) { _page = page; StateHasChanged(); }

    private async Task Zoom(string mode)
    {
        if (_pdfId == null || _mod == null) return;
        _scale = await _mod.InvokeAsync<double>("zoom", _pdfId, mode);
    }

    private async Task Key(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Escape": await Close(); break;
            case "+": case "=": await Zoom("in"); break;
            case "-": await Zoom("out"); break;
            case "0": await Zoom("fit"); break;
            // Page keys act only once a PDF is open.
            case "PageDown": case "ArrowRight": if (_pdfId != null) await GoTo(_page + 1); break;
            case "PageUp": case "ArrowLeft": if (_pdfId != null) await GoTo(_page - 1); break;
            case "Home": if (_pdfId != null) await GoTo(1); break;
            case "End": if (_pdfId != null) await GoTo(_pages); break;
        }
    }

    private async Task GoTo(int n)
    {
        if (_mod == null || _pdfId == null) return;
        // With 10 pages, 11 becomes 10 and 0 becomes 1. With _pages still 0, every value becomes
        // 1.
        n = Math.Clamp(n, 1, Math.Max(1, _pages));
        _page = n;
        await _mod.InvokeVoidAsync("goTo", _pdfId, n);
    }

    private async Task Close() => await OnClose.InvokeAsync();

    /// <summary>Odsyła otaczającą powłokę do formularza przekazania tej wiadomości.</summary>
    private async Task Forward()
    {
        // Sets the forward target on the shared UI state and notifies listeners before the overlay
        // closes.
        Ui.ForwardMessageId = Message.Id;
        Ui.Notify();
        await Close();
    }

    /// <summary>Parsuje prosty CSV/TSV (średnik/przecinek/tab), do 5000 wierszy.</summary>
    private static List<string[]> ParseCsv(string text)
    {
        // Strips a BOM, converts CRLF to LF and drops empty lines.
        var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n")
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Empty input gives one row with one empty cell, so the table is never empty.
        if (lines.Length == 0) return new List<string[]> { new[] { "" } };
        // "a;b,c;d" has 2 semicolons and 1 comma, so ';' is chosen. On a tie, tab wins if present,
        // else comma.
        var sep = lines[0].Count(c => c == ';') > lines[0].Count(c => c == ',') ? ';'
                : lines[0].Contains('\t') ? '\t' : ',';
        var rows = new List<string[]>();
        // Only the first 5000 non-empty lines become rows.
        foreach (var line in lines.Take(5000)) rows.Add(SplitCsv(line, sep));
        return rows;
    }

    private static string[] SplitCsv(string line, char sep)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            // Inside quotes, a doubled quote adds one literal quote and a single quote ends
            // quoting, so "a""b",c gives a"b and c.
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else sb.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == sep) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last cell is always added, so "a," gives two cells.
        cells.Add(sb.ToString());
        return cells.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        if (_mod != null)
        {
            // Each step catches its own errors so a failed closePdf still lets the module be
            // disposed.
            try { if (_pdfId != null) await _mod.InvokeVoidAsync("closePdf", _pdfId); } catch { }
            try { await _mod.DisposeAsync(); } catch { }
        }
        _ref?.Dispose();
    }

    /// <summary>
    /// Shapes of the results returned by openPdf and fetchText.
    /// </summary>
    private sealed class PdfOpen { public int Id { get; set; } public int Pages { get; set; } public double Scale { get; set; } }
    private sealed class TextResult { public string? Text { get; set; } public bool Truncated { get; set; } }
}
