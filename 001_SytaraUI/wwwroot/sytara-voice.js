// Voice messages: the Composer's recorder (live wave, timer, limit, upload) and the VoiceMessage player.

const MaxSeconds = 15 * 60, MinSeconds = 1;
const blobs = new Map();   // key → { blob, url } of finished recordings
const players = new Map(); // VoiceMessage id → { audio, off }
let rec = null, seq = 0;

const clock = s => `${Math.floor(s / 60)}:${String(Math.floor(s % 60)).padStart(2, '0')}`;

// The 0-100 peaks drawn as a voice message's bars: n buckets, the loudest value of each against the loudest of all.
// A floor keeps silence flat instead of blowing its noise up to full bars.
export function waveform(values, n = 48) {
    const len = values.length;
    if (!len) return '';
    const peaks = [];
    for (let i = 0; i < n; i++) {
        let m = 0;
        const end = Math.min(len, Math.max(Math.floor(i * len / n) + 1, Math.floor((i + 1) * len / n)));
        for (let j = Math.floor(i * len / n); j < end; j++) m = Math.max(m, Math.abs(values[j]));
        peaks.push(m);
    }
    const top = Math.max(0.05, ...peaks);
    return peaks.map(p => Math.round(p / top * 100)).join(',');
}

// A relative url is the server's ({server}/{url}), as ApiChatService reads it; the endpoint is {server}/api/files.
const absolute = (url, endpoint) => /^https?:/i.test(url) ? url : endpoint.replace(/\/?api\/files\/?$/, '') + '/' + url.replace(/^\/+/, '');

// POST one file as the multipart field "file" with the bearer token. Resolves to the server's UploadedFileResponse,
// its url made absolute; onPct gets the progress 0-100.
export function send(endpoint, token, blob, name, onPct) {
    return new Promise((resolve, reject) => {
        const xhr = new XMLHttpRequest();
        let last = -1;
        xhr.open('POST', endpoint);
        if (token) xhr.setRequestHeader('Authorization', 'Bearer ' + token);
        xhr.responseType = 'json';
        xhr.upload.onprogress = e => {
            const pct = e.lengthComputable ? Math.round(e.loaded * 100 / e.total) : last;
            if (pct !== last) onPct?.(last = pct);
        };
        xhr.onload = () => {
            const r = xhr.response;
            if (xhr.status >= 200 && xhr.status < 300 && r?.url) resolve({ ...r, url: absolute(r.url, endpoint) });
            else reject(new Error(r?.detail || r?.title || (typeof r === 'string' && r) || `Serwer odrzucił plik (HTTP ${xhr.status})`));
        };
        xhr.onerror = () => reject(new Error('Brak połączenia z serwerem'));
        const form = new FormData();
        form.append('file', blob, name);
        xhr.send(form);
    });
}

const extOf = type => type.startsWith('audio/mp4') ? 'm4a' : type.startsWith('audio/ogg') ? 'ogg' : 'webm';

export function micError(e) {
    if (e?.name === 'NotAllowedError') return 'Brak dostępu do mikrofonu. Zezwól na jego użycie w ustawieniach.';
    if (e?.name === 'NotFoundError') return 'Nie znaleziono mikrofonu.';
    return 'Nie można uruchomić mikrofonu: ' + (e?.message ?? e);
}

// ---- recorder ----

export async function start(ref, canvas, timer, opts) {
    cancel();
    let stream;
    try {
        stream = await navigator.mediaDevices.getUserMedia({
            audio: { deviceId: opts?.device ? { ideal: opts.device } : undefined, noiseSuppression: !!opts?.noise, echoCancellation: true },
        });
    } catch (e) { return micError(e); }
    const type = ['audio/webm;codecs=opus', 'audio/ogg;codecs=opus', 'audio/mp4'].find(t => MediaRecorder.isTypeSupported(t));
    const recorder = new MediaRecorder(stream, type ? { mimeType: type } : undefined);
    const ctx = new AudioContext();
    const analyser = ctx.createAnalyser();
    analyser.fftSize = 1024;
    ctx.createMediaStreamSource(stream).connect(analyser);
    const r = rec = { stream, recorder, ctx, chunks: [], levels: [], elapsed: 0, since: performance.now(), paused: false };
    recorder.ondataavailable = e => { if (e.data.size) r.chunks.push(e.data); };
    recorder.start(250);
    const samples = new Uint8Array(analyser.fftSize);
    const seconds = () => r.elapsed + (r.paused ? 0 : (performance.now() - r.since) / 1000);
    r.tick = setInterval(() => {
        const s = seconds();
        if (timer) timer.textContent = clock(s);
        if (r.paused) return;
        analyser.getByteTimeDomainData(samples);
        let peak = 0;
        for (const v of samples) peak = Math.max(peak, Math.abs(v - 128) / 128);
        r.levels.push(peak);
        draw(canvas, r.levels);
        if (s >= MaxSeconds && !r.limited) { r.limited = true; ref.invokeMethodAsync('OnRecLimit'); }
    }, 100);
    r.seconds = seconds;
    return null;
}

// The last levels as bars, newest on the right.
function draw(canvas, levels) {
    if (!canvas?.isConnected) return;
    const dpr = window.devicePixelRatio || 1, w = canvas.clientWidth * dpr, h = canvas.clientHeight * dpr;
    if (canvas.width !== w) canvas.width = w;
    if (canvas.height !== h) canvas.height = h;
    const g = canvas.getContext('2d'), step = 4 * dpr, bars = Math.floor(w / step);
    g.clearRect(0, 0, w, h);
    g.fillStyle = getComputedStyle(canvas).color;
    levels.slice(-bars).forEach((l, i, all) => {
        const bh = Math.max(2 * dpr, Math.min(1, l * 1.6) * h);
        g.fillRect(w - (all.length - i) * step, (h - bh) / 2, step - dpr, bh);
    });
}

export function pause() {
    if (!rec || rec.paused) return;
    rec.elapsed = rec.seconds();
    rec.paused = true;
    rec.recorder.pause();
}

export function resume() {
    if (!rec || !rec.paused) return;
    rec.since = performance.now();
    rec.paused = false;
    rec.recorder.resume();
}

function end(r) {
    clearInterval(r.tick);
    r.stream.getTracks().forEach(t => t.stop());
    r.ctx.close();
    if (rec === r) rec = null;
}

export function stop() {
    const r = rec;
    if (!r) return null;
    const duration = Math.round(r.seconds());
    return new Promise(resolve => {
        r.recorder.onstop = () => {
            end(r);
            if (duration < MinSeconds) return resolve(null);
            const type = (r.recorder.mimeType || 'audio/webm').split(';')[0];
            const blob = new Blob(r.chunks, { type });
            const key = `v${Date.now().toString(36)}${++seq}`;
            const url = URL.createObjectURL(blob);
            blobs.set(key, { blob, url });
            resolve({ key, url, type, size: blob.size, duration, waveform: waveform(r.levels) });
        };
        r.recorder.stop();
    });
}

export function cancel() {
    const r = rec;
    if (!r) return;
    r.recorder.onstop = null;
    if (r.recorder.state !== 'inactive') r.recorder.stop();
    end(r);
}

export function release(key, keep) {
    const b = blobs.get(key);
    if (!b) return;
    if (!keep) URL.revokeObjectURL(b.url);
    blobs.delete(key);
}

export async function upload(key, endpoint, token, ref) {
    const b = blobs.get(key);
    if (!b) throw new Error('Nagranie nie jest już dostępne');
    const r = await send(endpoint, token, b.blob, 'glosowka.' + extOf(b.blob.type), pct => ref.invokeMethodAsync('OnVoiceUpload', pct));
    return { url: r.url, fileName: r.fileName, contentType: r.contentType, sizeBytes: r.sizeBytes };
}

// ---- player ----

export function bind(id, root, url, duration, ref) {
    unbind(id);
    const audio = new Audio();
    audio.preload = 'none';
    audio.src = url;
    const total = () => (isFinite(audio.duration) && audio.duration > 0 ? audio.duration : duration) || 0;
    const paint = () => {
        const p = total() ? Math.min(1, audio.currentTime / total()) : 0;
        const fill = root.querySelector('.vm-fill'), time = root.querySelector('.vm-time');
        if (fill) fill.style.clipPath = `inset(0 ${(100 - p * 100).toFixed(2)}% 0 0)`;
        if (time) time.textContent = clock(audio.paused && !audio.currentTime ? duration : audio.currentTime);
    };
    const state = ended => ref.invokeMethodAsync('OnVoiceState', !audio.paused, ended);
    const on = {
        play: () => { players.forEach((p, k) => { if (k !== id) p.audio.pause(); }); state(false); },
        pause: () => { if (!audio.ended) state(false); },
        ended: () => { audio.currentTime = 0; paint(); state(true); },
        timeupdate: paint,
        error: () => ref.invokeMethodAsync('OnVoiceError'),
    };
    for (const k in on) audio.addEventListener(k, on[k]);
    const wave = root.querySelector('.vm-wave');
    const seekTo = t => { audio.currentTime = Math.max(0, Math.min(total(), t)); paint(); };
    const press = e => { const b = wave.getBoundingClientRect(); seekTo((e.clientX - b.left) / b.width * total()); };
    const key = e => {
        if (e.key === 'ArrowRight') seekTo(audio.currentTime + 5);
        else if (e.key === 'ArrowLeft') seekTo(audio.currentTime - 5);
    };
    wave?.addEventListener('pointerdown', press);
    wave?.addEventListener('keydown', key);
    players.set(id, {
        audio, ref,
        off() {
            for (const k in on) audio.removeEventListener(k, on[k]);
            wave?.removeEventListener('pointerdown', press);
            wave?.removeEventListener('keydown', key);
            audio.pause();
            audio.removeAttribute('src');
        },
    });
}

export function toggle(id) {
    const p = players.get(id);
    if (!p) return;
    if (p.audio.paused) p.audio.play().catch(e => { if (e.name !== 'AbortError') p.ref.invokeMethodAsync('OnVoiceError'); });
    else p.audio.pause();
}

export function setRate(id, rate) {
    const p = players.get(id);
    if (p) p.audio.playbackRate = rate;
}

export function unbind(id) {
    players.get(id)?.off();
    players.delete(id);
}
