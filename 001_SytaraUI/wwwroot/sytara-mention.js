// Composer: the caret and the keys of the @mention and /quick-reply pickers.

// Keys an open picker (data-mention="1") takes for itself: C#'s onkeydown cannot cancel them conditionally.
const held = e => ['ArrowUp', 'ArrowDown', 'Escape'].includes(e.key) || (['Enter', 'Tab'].includes(e.key) && !e.shiftKey);

export function guard(el) {
    if (el._sytaraGuard) return;
    el._sytaraGuard = true;
    el.addEventListener('keydown', e => { if (el.dataset.mention === '1' && held(e)) e.preventDefault(); });
}

export const caret = el => el.selectionStart ?? el.value.length;

export function setCaret(el, pos) {
    el.focus();
    el.setSelectionRange(pos, pos);
}
