import { test } from 'node:test';
import assert from 'node:assert/strict';
import { place } from '../../001_SytaraUI/wwwroot/sytara-popover.js';

const box = (r) => ({ style: {}, getBoundingClientRect: () => r });
const at = (pop) => [parseFloat(pop.style.left), parseFloat(pop.style.top)];

test('a popover opens below its anchor, flips above at the bottom of the window and stays inside it', () => {
    globalThis.window = { innerWidth: 800, innerHeight: 600 };
    const ref = { invokeMethodAsync: async () => { } };
    const pop = box({ width: 300, height: 200 });
    place(pop, box({ top: 100, bottom: 130, right: 500 }), ref, 'below');
    assert.deepEqual(at(pop), [200, 136]);
    place(pop, box({ top: 520, bottom: 550, right: 790 }), ref, 'below');
    assert.deepEqual(at(pop), [490, 314]);
    place(pop, box({ top: 300, bottom: 330, right: 100 }), ref, 'below');
    assert.deepEqual(at(pop), [8, 336]);
});

test('a message\'s menu opens again after it was used; one still shown is closed by the next', () => {
    const closed = [];
    const bubble = name => ({ invokeMethodAsync: async () => { closed.push(name); } }); // Blazor passes a new reference each time
    const menu = () => Object.assign(box({ width: 100, height: 100 }), { isConnected: true });
    const tools = box({ top: 100, bottom: 130, right: 500 });
    const used = menu();
    place(used, tools, bubble('a'), 'below');
    used.isConnected = false; // "Oznacz gwiazdką": the menu is gone
    place(menu(), tools, bubble('a'), 'below');
    assert.deepEqual(closed, []);
    place(menu(), tools, bubble('b'), 'below');
    assert.deepEqual(closed, ['a']);
});
