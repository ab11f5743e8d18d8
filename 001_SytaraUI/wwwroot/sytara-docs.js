// Documents: a PDF's first-page thumbnail and the PDF viewer (pdf.js from ./lib), text preview, download with progress.

const lib = new URL('./lib/', import.meta.url).href;
let pdfjs;
const docs = new Map();
let nextId = 0;

async function load(url) {
    pdfjs ??= import('./lib/pdf.min.js').then(m => {
        m.GlobalWorkerOptions.workerSrc = lib + 'pdf.worker.min.js';
        return m;
    });
    const { getDocument } = await pdfjs;
    return getDocument({ url, standardFontDataUrl: lib + 'standard_fonts/', wasmUrl: lib + 'wasm/', iccUrl: lib + 'iccs/' }).promise;
}

async function draw(page, canvas, scale) {
    const dpr = window.devicePixelRatio || 1, vp = page.getViewport({ scale: scale * dpr });
    canvas.width = Math.floor(vp.width);
    canvas.height = Math.floor(vp.height);
    canvas.style.width = vp.width / dpr + 'px';
    canvas.style.height = vp.height / dpr + 'px';
    const task = page.render({ canvas, viewport: vp });
    canvas._task = task;
    await task.promise;
}

export async function thumbnail(url, width) {
    const doc = await load(url);
    try {
        const page = await doc.getPage(1), canvas = document.createElement('canvas');
        const vp = page.getViewport({ scale: width / page.getViewport({ scale: 1 }).width });
        canvas.width = Math.floor(vp.width);
        canvas.height = Math.floor(vp.height);
        await page.render({ canvas, viewport: vp }).promise;
        return { dataUrl: canvas.toDataURL('image/jpeg', 0.75), pages: doc.numPages };
    } finally { doc.loadingTask.destroy(); }
}

// ---- viewer: one canvas per page, drawn when it comes near the screen; the page most in view is reported ----

const fitScale = d => Math.max(0.25, Math.min(4, ((d.host.clientWidth || 800) - 24) / d.base.width));

function size(d) {
    for (const c of d.pages) {
        c._done = false;
        c._task?.cancel();
        c.style.width = d.base.width * d.scale + 'px';
        c.style.height = d.base.height * d.scale + 'px';
    }
}

async function render(d, c) {
    if (c._done) return;
    c._done = true;
    try { await draw(await d.doc.getPage(+c.dataset.page), c, d.scale); }
    catch (e) { if (e?.name !== 'RenderingCancelledException') c._done = false; }
}

export async function openPdf(host, url, ref) {
    const doc = await load(url);
    const base = (await doc.getPage(1)).getViewport({ scale: 1 });
    const id = ++nextId, d = { doc, host, ref, base, pages: [], near: new Set(), ratios: new Map(), page: 1 };
    d.scale = fitScale(d);
    host.replaceChildren();
    for (let i = 1; i <= doc.numPages; i++) {
        const c = document.createElement('canvas');
        c.dataset.page = i;
        Object.assign(c.style, { display: 'block', margin: '0 auto 12px', background: '#fff' });
        host.append(c);
        d.pages.push(c);
    }
    size(d);
    d.nearIo = new IntersectionObserver(entries => {
        for (const e of entries) {
            if (e.isIntersecting) { d.near.add(e.target); render(d, e.target); }
            else d.near.delete(e.target);
        }
    }, { rootMargin: '100% 0px' });
    d.seenIo = new IntersectionObserver(entries => {
        for (const e of entries) d.ratios.set(+e.target.dataset.page, e.intersectionRatio);
        const [page] = [...d.ratios].reduce((a, b) => (b[1] > a[1] ? b : a), [d.page, 0]);
        if (page !== d.page && d.ratios.get(page) > 0) { d.page = page; ref.invokeMethodAsync('OnPage', page); }
    }, { threshold: [0, 0.25, 0.5, 0.75, 1] });
    d.pages.forEach(c => { d.nearIo.observe(c); d.seenIo.observe(c); });
    docs.set(id, d);
    return { id, pages: doc.numPages, scale: d.scale };
}

export function zoom(id, mode) {
    const d = docs.get(id);
    if (!d) return 1;
    d.scale = mode === 'fit' ? fitScale(d) : Math.max(0.25, Math.min(4, mode === 'in' ? d.scale * 1.25 : d.scale / 1.25));
    size(d);
    d.pages[d.page - 1]?.scrollIntoView({ block: 'start' });
    d.near.forEach(c => render(d, c));
    return d.scale;
}

export function goTo(id, page) {
    docs.get(id)?.pages[page - 1]?.scrollIntoView({ behavior: 'smooth', block: 'start' });
}

export function closePdf(id) {
    const d = docs.get(id);
    if (!d) return;
    d.nearIo.disconnect();
    d.seenIo.disconnect();
    d.doc.loadingTask.destroy();
    docs.delete(id);
}

// ---- text and download ----

async function read(url, max, onPart) {
    const res = await fetch(url);
    if (!res.ok) throw new Error(`HTTP ${res.status}`);
    const reader = res.body.getReader(), parts = [];
    let got = 0;
    for (; ;) {
        const { done, value } = await reader.read();
        if (done) return { parts, truncated: false, res };
        parts.push(value);
        got += value.length;
        onPart?.(got, res);
        if (got > max) { reader.cancel(); return { parts, truncated: true, res }; }
    }
}

export async function fetchText(url, max) {
    const { parts, truncated } = await read(url, max);
    const bytes = new Uint8Array(await new Blob(parts).arrayBuffer()).subarray(0, max);
    return { text: new TextDecoder('utf-8').decode(bytes), truncated };
}

export async function download(url, fileName, ref) {
    let shown = -1;
    const { parts, res } = await read(url, Infinity, (got, r) => {
        const total = +r.headers.get('content-length');
        const p = total ? Math.min(1, got / total) : 0;
        if (p - shown >= 0.01) ref.invokeMethodAsync('OnProgress', shown = p);
    });
    const href = URL.createObjectURL(new Blob(parts, { type: res.headers.get('content-type') ?? '' }));
    const a = Object.assign(document.createElement('a'), { href, download: fileName || 'plik' });
    document.body.appendChild(a);
    a.click();
    a.remove();
    setTimeout(() => URL.revokeObjectURL(href), 10000);
}

export const focus = el => el?.focus();
