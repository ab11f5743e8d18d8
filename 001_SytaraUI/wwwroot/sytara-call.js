// Calls (CallService): local media, mesh WebRTC with signalling through .NET, or a LiveKit SFU room; the call
// recording in the browser; and, without a call, the camera/microphone test and devices of the settings.
import { send, micError } from './sytara-voice.js';

let ref = null, me = '', iceServers = [], opts = {};
let local = null, camera = null, screen = null;  // MediaStream with the mic (+ camera/screen) track; the video tracks
const peers = new Map();   // mesh: user id → { pc, queue, making }
const remote = new Map();  // user id → MediaStream shown in #vc-v-{id}
let room = null, lk = null, rec = null, preview = null;

// The device picked in settings, exactly (Chromium ignores an ideal device id); the default one when it is gone.
const gum = c => navigator.mediaDevices.getUserMedia(c).catch(e => {
    if (e?.name !== 'OverconstrainedError') throw e;
    const [kind, t] = Object.entries(c)[0];
    return navigator.mediaDevices.getUserMedia({ [kind]: { ...t, deviceId: undefined } });
});
const pick = id => (id ? { exact: id } : undefined);
const audioC = o => ({ deviceId: pick(o.micId), noiseSuppression: !!o.noiseSuppression, echoCancellation: true, autoGainControl: true });
const videoC = o => ({ deviceId: pick(o.cameraId), width: { ideal: o.width || 1280 }, height: { ideal: o.height || 720 }, frameRate: { ideal: o.frameRate || o.fps || 30 } });
const camError = e => 'Kamera niedostępna' + (e?.name === 'NotAllowedError' ? ' – brak zgody na jej użycie.' : e?.name === 'NotFoundError' ? ' – nie znaleziono kamery.' : ': ' + (e?.message ?? e));
const video = () => screen ?? camera;
const call = (name, ...args) => ref?.invokeMethodAsync(name, ...args).catch(() => { });

export function init(dotnetRef, meId, ice) {
    ref = dotnetRef;
    me = meId;
    iceServers = ice ?? [];
}

export async function startMedia(withCamera, o) {
    opts = o ?? {};
    stopLocal();
    try { local = await gum({ audio: audioC(opts) }); }
    catch (e) { return { error: micError(e), video: false }; }
    if (!withCamera) return { error: null, video: false };
    try {
        camera = (await gum({ video: videoC(opts) })).getVideoTracks()[0];
        local.addTrack(camera);
        return { error: null, video: true };
    } catch (e) { return { error: camError(e), video: false }; }
}

function stopLocal() {
    [local?.getTracks(), camera, screen].flat().forEach(t => t?.stop());
    local = camera = screen = null;
}

export function setMuted(muted) {
    local?.getAudioTracks().forEach(t => { t.enabled = !muted; });
}

// The outgoing picture (camera, screen or none) to every peer and the SFU, without renegotiating.
async function useVideo(track) {
    if (!local) return;
    local.getVideoTracks().forEach(t => local.removeTrack(t));
    if (track) local.addTrack(track);
    for (const [id, p] of peers) {
        await p.pc.getTransceivers().find(t => t.receiver.track.kind === 'video')?.sender.replaceTrack(track);
        out(id, 'media', { video: !!track });
    }
    if (room) {
        const pub = room.localParticipant.getTrackPublication(lk.Track.Source.Camera) ?? room.localParticipant.getTrackPublication(lk.Track.Source.ScreenShare);
        if (pub?.track) await room.localParticipant.unpublishTrack(pub.track, false);
        if (track) await room.localParticipant.publishTrack(track, { source: track === screen ? lk.Track.Source.ScreenShare : lk.Track.Source.Camera });
    }
    attachAll();
}

export async function setCamera(on) {
    if (on) {
        try { camera = (await gum({ video: videoC(opts) })).getVideoTracks()[0]; }
        catch (e) { return { on: false, error: camError(e) }; }
    } else {
        camera?.stop();
        camera = null;
    }
    if (!screen) await useVideo(camera);
    return { on, error: null };
}

export async function setScreenShare(on) {
    if (on) {
        try { screen = (await navigator.mediaDevices.getDisplayMedia({ video: true })).getVideoTracks()[0]; }
        catch (e) { return { on: false, error: e?.name === 'NotAllowedError' ? null : 'Nie udało się udostępnić ekranu: ' + e.message }; }
        screen.onended = async () => { screen = null; await useVideo(camera); call('OnScreenShareEnded'); };
    } else if (screen) {
        screen.onended = null;
        screen.stop();
        screen = null;
    }
    await useVideo(video());
    return { on, error: null };
}

function bitrate(pc) {
    for (const s of pc.getSenders().filter(s => s.track?.kind === 'video')) {
        const p = s.getParameters();
        if (!p.encodings?.length) continue;
        p.encodings[0].maxBitrate = opts.maxBitrate > 0 ? opts.maxBitrate * 1000 : undefined;
        s.setParameters(p).catch(() => { });
    }
}

export async function updateOptions(o) {
    const was = opts;
    opts = o ?? {};
    try {
        if (local && (was.micId !== opts.micId || was.noiseSuppression !== opts.noiseSuppression)) {
            const old = local.getAudioTracks()[0], mic = (await gum({ audio: audioC(opts) })).getAudioTracks()[0];
            mic.enabled = old?.enabled ?? true;
            if (old) { local.removeTrack(old); old.stop(); }
            local.addTrack(mic);
            for (const p of peers.values()) await p.pc.getTransceivers().find(t => t.receiver.track.kind === 'audio')?.sender.replaceTrack(mic);
            await room?.localParticipant.getTrackPublication(lk.Track.Source.Microphone)?.track?.replaceTrack(mic);
        }
        if (camera && ['cameraId', 'width', 'height', 'frameRate'].some(k => was[k] !== opts[k])) {
            const old = camera;
            camera = (await gum({ video: videoC(opts) })).getVideoTracks()[0];
            old.stop();
            if (!screen) await useVideo(camera);
        }
        peers.forEach(p => bitrate(p.pc));
        attachAll();
        return { error: null };
    } catch (e) { return { error: 'Nie udało się zastosować ustawień: ' + (e?.message ?? e) }; }
}

export async function listDevices() {
    const names = { audioinput: 'Mikrofon', videoinput: 'Kamera', audiooutput: 'Głośnik' };
    const all = (await navigator.mediaDevices?.enumerateDevices?.() ?? []).filter(d => names[d.kind]);
    return all.map((d, i) => ({ kind: d.kind, id: d.deviceId, label: d.label || `${names[d.kind]} ${i + 1}` }));
}

// Runs after every render of the call window: streams onto its <video> elements, the speaker chosen in settings.
export function attachAll() {
    const set = (el, s) => {
        if (!el || el.srcObject === s) return;
        el.srcObject = s;
        el.play?.().catch(() => { });
    };
    const mine = document.getElementById('vc-local');
    if (mine) {
        mine.muted = true;
        const v = local?.getVideoTracks()[0];
        if (mine.srcObject?.getVideoTracks()[0] !== v) set(mine, v ? new MediaStream([v]) : null);
    }
    for (const [id, s] of remote) {
        const el = document.getElementById('vc-v-' + id);
        set(el, s);
        if (el && opts.speakerId && el.sinkId !== opts.speakerId) el.setSinkId?.(opts.speakerId).catch(() => { });
    }
}

export function makeDraggable(id) {
    const el = document.getElementById(id);
    if (!el || el._drag) return;
    el._drag = true;
    el.style.touchAction = 'none';
    el.addEventListener('pointerdown', e => {
        const r = el.getBoundingClientRect(), dx = e.clientX - r.left, dy = e.clientY - r.top;
        const move = m => Object.assign(el.style, {
            position: 'fixed', right: 'auto', bottom: 'auto',
            left: Math.max(0, Math.min(innerWidth - r.width, m.clientX - dx)) + 'px',
            top: Math.max(0, Math.min(innerHeight - r.height, m.clientY - dy)) + 'px',
        });
        const up = () => { el.removeEventListener('pointermove', move); el.removeEventListener('pointerup', up); el.removeEventListener('pointercancel', up); };
        el.setPointerCapture(e.pointerId);
        el.addEventListener('pointermove', move);
        el.addEventListener('pointerup', up);
        el.addEventListener('pointercancel', up);
    });
}

// ---- mesh: one RTCPeerConnection per participant, offers/answers/candidates through .NET ----

const out = (to, type, data) => call('SendSignal', to, type, JSON.stringify(data));

function streamOf(id) {
    if (!remote.has(id)) remote.set(id, new MediaStream());
    return remote.get(id);
}

function peer(id, offerer) {
    const pc = new RTCPeerConnection({ iceServers });
    const p = { pc, queue: Promise.resolve(), making: false };
    peers.set(id, p);
    if (offerer) {
        pc.addTransceiver(local?.getAudioTracks()[0] ?? 'audio', { direction: 'sendrecv' });
        pc.addTransceiver(video() ?? 'video', { direction: 'sendrecv' });
    }
    pc.onicecandidate = e => { if (e.candidate) out(id, 'ice', e.candidate); };
    pc.onnegotiationneeded = async () => {
        try {
            p.making = true;
            await pc.setLocalDescription();
            out(id, 'offer', pc.localDescription);
        } catch { } finally { p.making = false; }
    };
    pc.ontrack = e => {
        const s = streamOf(id);
        s.getTracks().filter(t => t.kind === e.track.kind).forEach(t => s.removeTrack(t));
        s.addTrack(e.track);
        rec?.mix(s);
        attachAll();
    };
    pc.onconnectionstatechange = () => {
        if (pc.connectionState === 'connected') { bitrate(pc); out(id, 'media', { video: !!video() }); }
        call('OnPeerState', id, pc.connectionState);
    };
    return p;
}

export function connect(peerId) {
    if (!peers.has(peerId)) peer(peerId, true);
}

async function handle(p, from, type, data) {
    const pc = p.pc;
    if (type === 'ice') return pc.addIceCandidate(data).catch(() => { });
    if (type === 'answer') return pc.setRemoteDescription(data);
    // An offer: on a collision the side with the greater id keeps its own (perfect negotiation).
    if ((p.making || pc.signalingState !== 'stable') && me > from) return;
    await pc.setRemoteDescription(data);
    for (const t of pc.getTransceivers()) {
        if (t.sender.track) continue;
        t.direction = 'sendrecv';
        await t.sender.replaceTrack(t.receiver.track.kind === 'audio' ? local?.getAudioTracks()[0] ?? null : video());
    }
    await pc.setLocalDescription();
    out(from, 'answer', pc.localDescription);
}

export function signal(from, type, payload) {
    const data = JSON.parse(payload);
    if (type === 'media') return call('OnPeerMedia', from, !!data.video);
    const p = peers.get(from) ?? peer(from, false);
    p.queue = p.queue.then(() => handle(p, from, type, data)).catch(e => console.warn('[SYTARA] sygnał', type, e));
    return p.queue;
}

export function closePeer(peerId) {
    peers.get(peerId)?.pc.close();
    peers.delete(peerId);
    remote.delete(peerId);
}

// ---- SFU (LiveKit): the participant identity is the raw user id ----

export async function sfuJoin(url, token) {
    try {
        lk ??= await import('./lib/livekit-client.esm.js');
        const { Room, RoomEvent, Track } = lk;
        room = new Room({ adaptiveStream: true, dynacast: true });
        const media = p => call('OnPeerMedia', p.identity,
            [...p.trackPublications.values()].some(x => x.kind === Track.Kind.Video && x.isSubscribed && !x.isMuted));
        room.on(RoomEvent.TrackSubscribed, (track, _, p) => {
            const s = streamOf(p.identity);
            s.addTrack(track.mediaStreamTrack);
            rec?.mix(s);
            media(p);
            attachAll();
        }).on(RoomEvent.TrackUnsubscribed, (track, _, p) => {
            remote.get(p.identity)?.removeTrack(track.mediaStreamTrack);
            media(p);
        }).on(RoomEvent.TrackMuted, (_, p) => { if (p !== room.localParticipant) media(p); })
            .on(RoomEvent.TrackUnmuted, (_, p) => { if (p !== room.localParticipant) media(p); })
            .on(RoomEvent.ParticipantConnected, p => call('OnPeerState', p.identity, 'connected'))
            .on(RoomEvent.ParticipantDisconnected, p => { remote.delete(p.identity); call('OnPeerState', p.identity, 'disconnected'); });
        await room.connect(url, token, iceServers.length ? { rtcConfig: { iceServers } } : undefined);
        const mic = local?.getAudioTracks()[0];
        if (mic) await room.localParticipant.publishTrack(mic, { source: Track.Source.Microphone });
        if (video()) await room.localParticipant.publishTrack(video(), { source: screen ? Track.Source.ScreenShare : Track.Source.Camera });
        room.remoteParticipants.forEach(p => call('OnPeerState', p.identity, 'connected'));
        return { error: null };
    } catch (e) {
        room?.disconnect();
        room = null;
        return { error: 'Nie udało się połączyć z serwerem rozmów: ' + (e?.message ?? e) };
    }
}

export function hangup() {
    if (rec) { rec.mr.onstop = null; rec.mr.stop(); rec.ctx.close(); rec = null; }
    peers.forEach(p => p.pc.close());
    peers.clear();
    remote.clear();
    room?.disconnect(false);
    room = null;
    stopLocal();
}

// ---- recording in the browser: local and remote audio mixed (with one picture for a video call) ----

export function recStart(isVideo) {
    if (!local) return { error: 'Brak aktywnej rozmowy do nagrania' };
    try {
        const ctx = new AudioContext(), dest = ctx.createMediaStreamDestination(), mixed = new Set();
        const mix = s => {
            if (!s.getAudioTracks().length || mixed.has(s.getAudioTracks()[0])) return;
            mixed.add(s.getAudioTracks()[0]);
            ctx.createMediaStreamSource(new MediaStream(s.getAudioTracks())).connect(dest);
        };
        mix(local);
        remote.forEach(mix);
        const picture = isVideo ? [...remote.values()].map(s => s.getVideoTracks()[0]).find(Boolean) ?? video() : null;
        const stream = new MediaStream([...dest.stream.getAudioTracks(), ...(picture ? [picture] : [])]);
        const mr = new MediaRecorder(stream, { mimeType: picture ? 'video/webm' : 'audio/webm' });
        rec = { mr, ctx, mix, chunks: [], since: performance.now() };
        mr.ondataavailable = e => { if (e.data.size) rec?.chunks.push(e.data); };
        mr.start(1000);
        return { error: null };
    } catch (e) { return { error: 'Nie udało się rozpocząć nagrywania: ' + (e?.message ?? e) }; }
}

export async function recStop(endpoint, token, fileBaseName) {
    const r = rec;
    if (!r) return { error: 'Nagrywanie nie trwa' };
    rec = null;
    await new Promise(resolve => { r.mr.onstop = resolve; r.mr.stop(); });
    r.ctx.close();
    const durationSeconds = Math.round((performance.now() - r.since) / 1000);
    const type = r.mr.mimeType.split(';')[0];
    if (!endpoint) return { error: 'Nagranie można zapisać tylko na serwerze' };
    try {
        const file = await send(endpoint, token, new Blob(r.chunks, { type }), fileBaseName + '.webm');
        return { error: null, file, durationSeconds };
    } catch (e) { return { error: 'Nie udało się zapisać nagrania rozmowy: ' + e.message }; }
}

export const connectionType = () => navigator.connection?.type ?? 'unknown';

// ---- settings: camera and microphone test, speaker test ----

export async function startPreview(videoId, meterId, o) {
    stopPreview();
    const p = preview = { tracks: [] };
    let error = null;
    try {
        const s = await gum({ audio: audioC(o) });
        p.tracks.push(...s.getTracks());
        p.ctx = new AudioContext();
        const analyser = p.ctx.createAnalyser(), samples = new Uint8Array(analyser.fftSize);
        p.ctx.createMediaStreamSource(s).connect(analyser);
        const level = () => {
            analyser.getByteTimeDomainData(samples);
            let sum = 0;
            for (const v of samples) sum += ((v - 128) / 128) ** 2;
            const bar = document.querySelector('#' + meterId + ' > i');
            if (bar) bar.style.width = Math.min(100, Math.round(Math.sqrt(sum / samples.length) * 300)) + '%';
            p.raf = requestAnimationFrame(level);
        };
        level();
    } catch (e) { error = micError(e); }
    try {
        const s = await gum({ video: videoC(o) });
        p.tracks.push(...s.getTracks());
        const el = document.getElementById(videoId);
        if (el) el.srcObject = s;
    } catch (e) { error ??= camError(e); }
    if (preview !== p) drop(p); // closed while the devices were starting
    return { error };
}

function drop(p) {
    cancelAnimationFrame(p.raf);
    p.ctx?.close();
    p.tracks.forEach(t => t.stop());
}

export function stopPreview() {
    if (preview) drop(preview);
    preview = null;
}

export async function testSpeaker(speakerId) {
    const ctx = new AudioContext();
    if (speakerId) await ctx.setSinkId?.(speakerId).catch(() => { });
    const osc = ctx.createOscillator(), gain = ctx.createGain(), t = ctx.currentTime;
    osc.frequency.value = 660;
    gain.gain.setValueAtTime(0.25, t);
    gain.gain.exponentialRampToValueAtTime(0.001, t + 0.6);
    osc.connect(gain).connect(ctx.destination);
    osc.onended = () => ctx.close();
    osc.start(t);
    osc.stop(t + 0.6);
}
