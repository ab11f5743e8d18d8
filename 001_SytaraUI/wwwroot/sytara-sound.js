// Notification sounds, ringtones and vibration (SoundService). Files live in ./sounds beside this module.

const loops = new Map();

function audio(file, volume) {
    const a = new Audio(new URL('./sounds/' + file, import.meta.url).href);
    a.volume = Math.max(0, Math.min(1, (volume ?? 100) / 100));
    return a;
}

// Autoplay may be refused before the first user gesture: the sound is then skipped, not an error.
const start = a => a.play().catch(() => { });

export function play(file, volume) {
    start(audio(file, volume));
}

export function loop(id, file, volume) {
    stop(id);
    const a = audio(file, volume);
    a.loop = true;
    loops.set(id, a);
    start(a);
}

export function stop(id) {
    const a = loops.get(id);
    if (!a) return;
    a.pause();
    loops.delete(id);
}

export function vibrate(pattern) {
    navigator.vibrate?.(pattern);
}
