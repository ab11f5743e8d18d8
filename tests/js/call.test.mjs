import { test } from 'node:test';
import assert from 'node:assert/strict';
import { startMedia } from '../../001_SytaraUI/wwwroot/sytara-call.js';

// getUserMedia as Chromium answers it: an exact device or OverconstrainedError, an ideal device id ignored.
const opened = [];
Object.defineProperty(globalThis, 'navigator', { configurable: true, value: { mediaDevices: { getUserMedia: async c => {
    const [kind, t] = Object.entries(c)[0], id = t.deviceId?.exact ?? kind + '-default';
    if (id.endsWith('-gone')) throw Object.assign(new Error(id), { name: 'OverconstrainedError' });
    opened.push(id);
    const track = { kind, stop() { } };
    return { getTracks: () => [track], getVideoTracks: () => [track], getAudioTracks: () => [track], addTrack() { } };
} } } });

test('a call takes the microphone and camera picked in settings, the default ones when those are gone', async () => {
    assert.deepEqual(await startMedia(true, { micId: 'audio-usb', cameraId: 'video-usb' }), { error: null, video: true });
    assert.deepEqual(await startMedia(true, { micId: 'audio-gone', cameraId: 'video-gone' }), { error: null, video: true });
    assert.deepEqual(opened, ['audio-usb', 'video-usb', 'audio-default', 'video-default']);
});
