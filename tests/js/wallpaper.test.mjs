import { test } from 'node:test';
import assert from 'node:assert/strict';
import { readFileSync } from 'node:fs';
import vm from 'node:vm';

const ui = new URL('../../001_SytaraUI/wwwroot/', import.meta.url);

test('the wallpaper picked in settings is painted behind the chat\'s messages', () => {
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
});
