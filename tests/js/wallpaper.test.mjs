import { test } from 'node:test';
import assert from 'node:assert/strict';
import { readFileSync } from 'node:fs';
import vm from 'node:vm';

const ui = new URL('../../001_SytaraUI/wwwroot/', import.meta.url);

test('the wallpaper and the message size picked in settings apply to the chat\'s messages', () => {
    const window = {}, styles = [];
    const html = { dataset: {}, style: { setProperty(k, v) { this[k] = v; } } };
    const document = {
        currentScript: { src: new URL('sytara.js', ui).href }, documentElement: html, head: { append: e => styles.push(e) },
        getElementById: id => styles.find(e => e.id === id) ?? null, createElement: () => ({}),
    };
    vm.runInNewContext(readFileSync(new URL('sytara.js', ui), 'utf8'), { window, document, URL });
    const painted = ['mint', 'sky', 'peach', 'lavender', 'rose', 'sand', 'sage', 'slate'].map(w => {
        window.sytara.setWallpaper(w);
        return html.style['--bg-pattern'];
    });
    assert.equal(new Set(painted).size, 8);
    assert.ok(!painted.includes('none'));
    window.sytara.setWallpaper('none');
    assert.equal(html.style['--bg-pattern'], 'none');
    assert.match(styles[0].textContent, /\.cv-messages \{ background: var\(--bg-pattern\)/);
    window.sytara.setFontScale(1.2);
    assert.equal(html.style['--msg-scale'], '1.2');
    assert.match(styles[0].textContent, /\.cv-messages \{[^}]*font-size: calc\(var\(--msg-scale, 1\) \* 1em\)/);
});
