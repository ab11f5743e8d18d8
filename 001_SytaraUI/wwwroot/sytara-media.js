// Photos and videos to send (MediaSendDialog): drop, paste or pick them, read their size, length and poster,
// then scale images down and upload with progress.
import { send } from './sytara-voice.js';

const items = new Map();    // key → { file, url, poster?: { blob, url } }
const attached = new Map(); // selector → { el, off }
let seq = 0;

export async function hasCamera() {
    const devices = await navigator.mediaDevices?.enumerateDevices?.() ?? [];
    return devices.some(d => d.kind === 'videoinput');
}

const isMedia = f => /^(image|video)\//.test(f.type);

async function add(files, ref) {
    files = [...files];
    if (files.some(f => !isMedia(f))) await ref.invokeMethodAsync('OnMediaRejected');
    const media = files.filter(isMedia);
    if (media.length) await ref.invokeMethodAsync('OnMediaAdded', await Promise.all(media.map(probe)));
}

const loaded = (el, ok, bad = 'error') => new Promise((resolve, reject) => {
    el.addEventListener(ok, resolve, { once: true });
    el.addEventListener(bad, reject, { once: true });
});

// What the dialog shows before sending: dimensions, and for a video its length and a poster frame.
async function probe(file) {
    const key = `m${Date.now().toString(36)}${++seq}`, url = URL.createObjectURL(file);
    const it = { file, url };
    items.set(key, it);
    const pick = { key, name: file.name || 'plik', type: file.type, url, size: file.size };
    try {
        if (file.type.startsWith('image/')) {
            const img = new Image();
            img.src = url;
            await loaded(img, 'load');
            Object.assign(pick, { width: img.naturalWidth, height: img.naturalHeight });
        } else {
            const v = Object.assign(document.createElement('video'), { muted: true, preload: 'metadata', src: url });
            await loaded(v, 'loadedmetadata');
            Object.assign(pick, { width: v.videoWidth, height: v.videoHeight, duration: Math.round(v.duration) || 0 });
            v.currentTime = Math.min(0.5, v.duration / 2 || 0);
            await loaded(v, 'seeked');
            const blob = await encode(v, v.videoWidth, v.videoHeight, 'image/jpeg', 0.8);
            it.poster = { blob, url: URL.createObjectURL(blob) };
            pick.posterUrl = it.poster.url;
            v.removeAttribute('src');
        }
    } catch { /* unreadable by this browser: sent without dimensions or poster */ }
    return pick;
}

function encode(source, w, h, type, quality) {
    const c = Object.assign(document.createElement('canvas'), { width: w, height: h });
    c.getContext('2d').drawImage(source, 0, 0, w, h);
    return new Promise((resolve, reject) => c.toBlob(b => b ? resolve(b) : reject(new Error('Nie udało się przetworzyć obrazu')), type, quality));
}

// The size an image is sent at: its longer edge at most `max` (0 = original size), proportions kept.
export function fit(w, h, max) {
    const s = max > 0 ? Math.min(1, max / Math.max(w, h)) : 1;
    return { width: Math.max(1, Math.round(w * s)), height: Math.max(1, Math.round(h * s)) };
}

// Listens on the document, so the drop target may be rendered anew (another chat) without attaching again.
export function attach(selector, ref) {
    detach(selector);
    const files = e => (e.target.closest?.(selector) && [...(e.dataTransfer ?? e.clipboardData)?.types ?? []].includes('Files'));
    const over = e => { if (files(e)) e.preventDefault(); };
    const take = e => {
        if (!files(e)) return;
        e.preventDefault();
        add((e.dataTransfer ?? e.clipboardData).files, ref);
    };
    const on = { dragover: over, drop: take, paste: take };
    for (const k in on) document.addEventListener(k, on[k]);
    attached.set(selector, { off: () => { for (const k in on) document.removeEventListener(k, on[k]); } });
}

export function detach(selector) {
    attached.get(selector)?.off();
    attached.delete(selector);
}

export function pick(ref, camera) {
    const input = Object.assign(document.createElement('input'), { type: 'file', accept: 'image/*,video/*', multiple: true });
    if (camera) input.setAttribute('capture', 'environment');
    input.addEventListener('change', () => { if (input.files.length) add(input.files, ref); });
    input.click();
}

export const focus = el => el?.focus();

export function release(key, keep) {
    const it = items.get(key);
    if (!it) return;
    if (!keep) {
        URL.revokeObjectURL(it.url);
        if (it.poster) URL.revokeObjectURL(it.poster.url);
    }
    items.delete(key);
}

export async function upload(key, endpoint, token, ref, opts) {
    const it = items.get(key);
    if (!it) throw new Error('Plik nie jest już dostępny');
    let { file } = it, name = file.name || 'plik', width, height;
    // Photos (not GIFs, which would lose their animation) are scaled down and re-encoded unless sent as the original.
    if (file.type.startsWith('image/') && file.type !== 'image/gif' && opts?.medium > 0) {
        const bmp = await createImageBitmap(file), w0 = bmp.width;
        ({ width, height } = fit(w0, bmp.height, opts.medium));
        const type = file.type === 'image/png' ? 'image/png' : 'image/jpeg';
        const out = await encode(bmp, width, height, type, opts.quality ?? 0.85);
        bmp.close();
        if (width < w0 || type !== file.type || out.size < file.size) {
            file = out;
            if (type !== it.file.type) name = name.replace(/\.[^.]*$/, '') + '.jpg';
        }
    }
    const thumb = it.poster ? await send(endpoint, token, it.poster.blob, name.replace(/\.[^.]*$/, '') + '-poster.jpg') : null;
    const r = await send(endpoint, token, file, name, pct => ref.invokeMethodAsync('OnProgress', key, pct));
    return { url: r.url, fileName: r.fileName, contentType: r.contentType, sizeBytes: r.sizeBytes, width, height, thumbnailUrl: thumb?.url };
}
