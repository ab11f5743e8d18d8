import { test } from 'node:test';
import assert from 'node:assert/strict';
import { readFileSync } from 'node:fs';
import vm from 'node:vm';
import { guard } from '../../001_SytaraUI/wwwroot/sytara-mention.js';

const ui = new URL('../../001_SytaraUI/wwwroot/', import.meta.url);

// A textarea stand-in: the keydown handler the module wires, and whether it kept the key's default.
function textarea(data) {
    const el = { dataset: data, addEventListener: (_, h) => { el.handler = h; } };
    el.press = (key, more = {}) => {
        const e = { key, shiftKey: false, isComposing: false, ...more, preventDefault() { e.held = true; } };
        el.handler(e);
        return !!e.held;
    };
    return el;
}

test('Enter sends only when the setting is on, without Shift, outside IME composition and with no picker open', () => {
    const window = {};
    const document = { currentScript: { src: new URL('sytara.js', ui).href } };
    vm.runInNewContext(readFileSync(new URL('sytara.js', ui), 'utf8'), { window, document, URL });
    const el = textarea({ enterSend: '1', mention: '0' });
    window.sytara.enterToSend(el);
    assert.equal(el.press('Enter'), true);
    assert.equal(el.press('Enter', { shiftKey: true }), false);
    assert.equal(el.press('Enter', { isComposing: true }), false);
    el.dataset.mention = '1';
    assert.equal(el.press('Enter'), false);
    Object.assign(el.dataset, { mention: '0', enterSend: '0' });
    assert.equal(el.press('Enter'), false);
});

test('an open mention picker keeps its navigation keys, and only while open', () => {
    const el = textarea({ mention: '1' });
    guard(el);
    for (const key of ['ArrowUp', 'ArrowDown', 'Enter', 'Tab', 'Escape']) assert.equal(el.press(key), true, key);
    assert.equal(el.press('Enter', { shiftKey: true }), false);
    assert.equal(el.press('a'), false);
    el.dataset.mention = '0';
    assert.equal(el.press('ArrowDown'), false);
});
