// Chat view and chat list: scroll position, loading older messages, Esc in select mode, the filter chips' arrows.

export const getScroll = el => ({ top: el.scrollTop, height: el.scrollHeight, client: el.clientHeight });

// Older messages were prepended: keep the same message under the eye.
export function restoreScroll(el, oldHeight, oldTop) {
    el.scrollTop = el.scrollHeight - oldHeight + oldTop;
}

const observers = new WeakMap();

export function observeTop(el, sentinel, ref) {
    unobserve(el);
    const io = new IntersectionObserver(entries => {
        if (entries.some(x => x.isIntersecting)) ref.invokeMethodAsync('OnTopReached');
    }, { root: el, rootMargin: '200px 0px 0px 0px' });
    io.observe(sentinel);
    observers.set(el, io);
}

export function unobserve(el) {
    observers.get(el)?.disconnect();
    observers.delete(el);
}

let escHandler;

export function listenEscape(ref) {
    unlistenEscape();
    escHandler = e => { if (e.key === 'Escape') ref.invokeMethodAsync('OnEscape'); };
    document.addEventListener('keydown', escHandler);
}

export function unlistenEscape() {
    if (escHandler) document.removeEventListener('keydown', escHandler);
    escHandler = null;
}

export function scrollToMessage(id) {
    const el = document.getElementById(id);
    if (!el) return false;
    el.scrollIntoView({ behavior: 'smooth', block: 'center' });
    el.animate([{ backgroundColor: 'rgba(255, 200, 0, .35)' }, { backgroundColor: 'transparent' }], { duration: 1600 });
    return true;
}

// Filter chips: the arrows scroll the track and show only where there is more; the wheel scrolls sideways.
const hscroll = new WeakMap();

export function initHScroll(wrap) {
    const track = wrap?.querySelector('.hs-track');
    if (!track) return;
    const prev = wrap.querySelector('.hs-prev'), next = wrap.querySelector('.hs-next');
    const update = () => {
        if (prev) prev.hidden = track.scrollLeft <= 1;
        if (next) next.hidden = track.scrollLeft + track.clientWidth >= track.scrollWidth - 1;
    };
    if (hscroll.get(wrap)?.track === track) { update(); return; }
    disposeHScroll(wrap);
    const by = dir => () => track.scrollBy({ left: dir * track.clientWidth * 0.8, behavior: 'smooth' });
    const wheel = e => {
        if (Math.abs(e.deltaY) <= Math.abs(e.deltaX) || track.scrollWidth <= track.clientWidth) return;
        track.scrollLeft += e.deltaY;
        e.preventDefault();
    };
    const back = by(-1), fwd = by(1), ro = new ResizeObserver(update);
    prev?.addEventListener('click', back);
    next?.addEventListener('click', fwd);
    track.addEventListener('scroll', update, { passive: true });
    track.addEventListener('wheel', wheel, { passive: false });
    ro.observe(track);
    hscroll.set(wrap, {
        track,
        off() {
            prev?.removeEventListener('click', back);
            next?.removeEventListener('click', fwd);
            track.removeEventListener('scroll', update);
            track.removeEventListener('wheel', wheel);
            ro.disconnect();
        },
    });
    update();
}

export function disposeHScroll(wrap) {
    hscroll.get(wrap)?.off();
    hscroll.delete(wrap);
}
