// Sytara: the global helpers the C# calls by dotted name (window.sytara.*, window.sytaraPush.*).
// A classic script: the host page loads it with <script src="_content/Sytara.UI/sytara.js"></script>.
(() => {
    const local = (fn, fallback) => { try { return fn(); } catch { return fallback; } };
    const worker = new URL('sytara-sw.js', document.currentScript.src).href;

    // Enter without Shift (and outside an IME composition) sends, unless the setting is off or a picker holds the keys.
    // Only the newline is kept out here: the send itself is Blazor's onkeydown.
    const sendsOnEnter = (e, el) => e.key === 'Enter' && !e.shiftKey && !e.isComposing
        && el.dataset.enterSend === '1' && el.dataset.mention !== '1';

    // The chat wallpapers of the settings (AdvancedSettingsPanel); default and none are without one.
    const walls = {
        mint: 'rgba(72,187,140,.16)', sky: 'rgba(66,153,225,.16)', peach: 'rgba(246,153,102,.18)', lavender: 'rgba(159,122,234,.16)',
        rose: 'rgba(237,100,140,.16)', sand: 'rgba(214,178,112,.2)', sage: 'rgba(134,160,120,.2)', slate: 'rgba(90,104,120,.22)',
    };

    window.sytara = {
        storage: {
            get: key => local(() => localStorage.getItem(key), null),
            set: (key, value) => local(() => localStorage.setItem(key, value)),
            remove: key => local(() => localStorage.removeItem(key)),
        },
        // The browser sizes the field to its text (so also when Blazor empties it after sending), up to its max height.
        autoGrow(el) {
            if (!el) return;
            const max = parseFloat(getComputedStyle(el).maxHeight) || 200;
            if (window.CSS?.supports('field-sizing', 'content')) {
                Object.assign(el.style, { fieldSizing: 'content', maxHeight: max + 'px' });
                return;
            }
            el.style.height = 'auto';
            el.style.height = Math.min(el.scrollHeight, max) + 'px';
            el.style.overflowY = el.scrollHeight > max ? 'auto' : 'hidden';
        },
        enterToSend(el) {
            if (!el || el._sytaraEnter) return;
            el._sytaraEnter = true;
            el.addEventListener('keydown', e => { if (sendsOnEnter(e, el)) e.preventDefault(); });
        },
        focus: el => el?.focus(),
        click: el => el?.click(),
        scrollIntoView: id => document.getElementById(id)?.scrollIntoView({ behavior: 'smooth', block: 'center' }),
        isNearBottom: el => el.scrollHeight - el.scrollTop - el.clientHeight < 80,
        scrollToBottom: (el, smooth) => el?.scrollTo({ top: el.scrollHeight, behavior: smooth ? 'smooth' : 'auto' }),
        setTheme(dark) {
            const html = document.documentElement;
            html.classList.toggle('dark', !!dark);
            html.dataset.theme = dark ? 'dark' : 'light';
            html.style.colorScheme = dark ? 'dark' : 'light';
        },
        setWallpaper(name) {
            const html = document.documentElement;
            html.dataset.wallpaper = name;
            html.style.setProperty('--bg-pattern', walls[name] ?? 'none');
            // Shown behind the messages of the open chat, whose text takes the size picked (setFontScale).
            if (!document.getElementById('sytara-wall')) document.head.append(Object.assign(document.createElement('style'),
                { id: 'sytara-wall', textContent: '.cv-messages { background: var(--bg-pattern); font-size: calc(var(--msg-scale, 1) * 1em); }' }));
        },
        setFontScale: scale => (document.getElementById('app') ?? document.documentElement).style.setProperty('--msg-scale', String(scale)),
        downloadText(fileName, text, mime) {
            const url = URL.createObjectURL(new Blob([text], { type: mime }));
            const a = Object.assign(document.createElement('a'), { href: url, download: fileName });
            document.body.appendChild(a);
            a.click();
            a.remove();
            setTimeout(() => URL.revokeObjectURL(url), 10000);
        },
        // Duration and the 0-100 peaks of an audio file picked in an <input type=file>, drawn like a voice message.
        async audioInfo(input) {
            const file = input?.files?.[0];
            if (!file) return null;
            try {
                const buf = await new OfflineAudioContext(1, 1, 44100).decodeAudioData(await file.arrayBuffer());
                const { waveform } = await import('./sytara-voice.js');
                return { duration: Math.round(buf.duration), waveform: waveform(buf.getChannelData(0)) };
            } catch { return null; }
        },
    };

    window.sytaraPush = {
        isHidden: () => document.hidden,
        // A system notification while the app is in the background; true = shown. Clicking it brings the app forward.
        show(title, body, tag, chatId, icon, ring) {
            if (!('Notification' in window) || Notification.permission !== 'granted') return false;
            const n = new Notification(title, { body, tag, icon: icon || undefined, requireInteraction: !!ring });
            n.onclick = () => { window.focus(); n.close(); };
            return true;
        },
        // Web Push for the server's VAPID key, through the service worker beside this script: the subscription's
        // {endpoint, p256dh, auth}, or null where the browser or the host gives no push.
        async subscribe(vapidKey) {
            try {
                const reg = await navigator.serviceWorker.register(worker);
                const sw = reg.installing ?? reg.waiting;
                if (!reg.active) await new Promise(ok => sw.addEventListener('statechange', () => { if (sw.state === 'activated') ok(); }));
                const sub = await reg.pushManager.getSubscription()
                    ?? await reg.pushManager.subscribe({ userVisibleOnly: true, applicationServerKey: vapidKey });
                const { endpoint, keys } = sub.toJSON();
                return { endpoint, p256dh: keys.p256dh, auth: keys.auth };
            } catch { return null; }
        },
        async unsubscribe() {
            const reg = await navigator.serviceWorker?.getRegistration(worker);
            await (await reg?.pushManager.getSubscription())?.unsubscribe();
        },
    };
})();
