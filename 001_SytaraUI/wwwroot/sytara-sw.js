// Sytara service worker (registered by sytaraPush.subscribe): a Web Push message becomes a system notification,
// read as {title, body, tag, icon}; clicking it brings the app forward.
self.addEventListener('push', e => {
    let d;
    try { d = e.data?.json() ?? {}; } catch { d = { body: e.data?.text() }; }
    e.waitUntil(self.registration.showNotification(d.title || 'SYTARA', { body: d.body ?? '', tag: d.tag, icon: d.icon }));
});

self.addEventListener('notificationclick', e => {
    e.notification.close();
    const app = new URL('../../', self.registration.scope).href;
    e.waitUntil(clients.matchAll({ type: 'window', includeUncontrolled: true })
        .then(list => list.length ? list[0].focus() : clients.openWindow(app)));
});
