import { test } from 'node:test';
import assert from 'node:assert/strict';
import { fit } from '../../001_SytaraUI/wwwroot/sytara-media.js';

test('a photo is sent with its longer edge capped at the chosen size, proportions kept; 0 keeps the original', () => {
    assert.deepEqual(fit(4000, 3000, 2048), { width: 2048, height: 1536 });
    assert.deepEqual(fit(1080, 1920, 1280), { width: 720, height: 1280 });
    assert.deepEqual(fit(1000, 800, 2048), { width: 1000, height: 800 });
    assert.deepEqual(fit(4000, 3000, 0), { width: 4000, height: 3000 });
});
