// Message bubble popovers (menu, reaction picker, reaction stats): placed at their anchor inside the window,
// closed by a press outside, Esc, scrolling or resizing.

const gap = 6, margin = 8;
let open = null; // { pop, anchor, ref }

function close() {
    const ref = open?.ref;
    open = null;
    ref?.invokeMethodAsync('ClosePopovers');
}

export function init() {
    if (init.done) return;
    init.done = true;
    document.addEventListener('pointerdown', e => {
        if (open && !open.pop.contains(e.target) && !open.anchor.contains(e.target)) close();
    }, true);
    document.addEventListener('keydown', e => { if (e.key === 'Escape' && open) close(); });
    document.addEventListener('scroll', e => { if (open && !open.pop.contains(e.target)) close(); }, true);
    window.addEventListener('resize', () => { if (open) close(); });
}

// Below the anchor (or above it when asked or when only that fits), kept inside the window.
export function place(pop, anchor, ref, side) {
    // A popover Blazor has already taken away is closed: the same message comes back with a new reference.
    if (open && open.ref !== ref && open.pop.isConnected) close();
    open = { pop, anchor, ref };
    const a = anchor.getBoundingClientRect();
    Object.assign(pop.style, { position: 'fixed', zIndex: '1000', left: '0px', top: '0px' });
    const { width, height } = pop.getBoundingClientRect();
    const vw = window.innerWidth, vh = window.innerHeight;
    const below = a.bottom + gap, above = a.top - gap - height;
    let top = side === 'above' ? above : below;
    if (top + height > vh - margin && above >= margin) top = above;
    else if (top < margin && below + height <= vh - margin) top = below;
    top = Math.max(margin, Math.min(top, vh - margin - height));
    const left = Math.max(margin, Math.min(a.right - width, vw - margin - width));
    Object.assign(pop.style, { left: left + 'px', top: top + 'px' });
}
