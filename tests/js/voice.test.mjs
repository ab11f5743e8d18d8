import { test } from 'node:test';
import assert from 'node:assert/strict';
import { waveform, send } from '../../001_SytaraUI/wwwroot/sytara-voice.js';

test('a recording\'s waveform: 48 bars of 0-100, the loudest part at 100, silence flat', () => {
    const levels = [...Array(480)].map((_, i) => (i >= 240 && i < 250 ? 0.8 : 0.2));
    const bars = waveform(levels).split(',').map(Number);
    assert.equal(bars.length, 48);
    assert.equal(bars[24], 100);
    assert.equal(bars[0], 25);
    assert.deepEqual(new Set(waveform(new Array(100).fill(0.001)).split(',')), new Set(['2']));
    assert.equal(waveform([]), '');
});

test('an uploaded file\'s relative url is made absolute against the server, as ApiChatService reads it', async () => {
    let reply;
    globalThis.XMLHttpRequest = class {
        upload = {};
        open() { }
        setRequestHeader() { }
        send() { Object.assign(this, { status: 200, response: { url: reply } }); this.onload(); }
    };
    const url = async u => { reply = u; return (await send('http://localhost:5181/org/api/files', 't', new Blob(['x']), 'a.txt')).url; };
    assert.equal(await url('files/1/a.txt'), 'http://localhost:5181/org/files/1/a.txt');
    assert.equal(await url('/files/1/a.txt'), 'http://localhost:5181/org/files/1/a.txt');
    assert.equal(await url('https://localhost:5182/x'), 'https://localhost:5182/x');
});
