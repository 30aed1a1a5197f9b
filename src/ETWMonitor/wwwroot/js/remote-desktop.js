// The remote-desktop client FleetRemoteDesktop calls, and its chat panel's scrolling. connect opens
// the cloud API's screen channel of the session, a WebSocket at
// {apiBase}/remote-desktop/sessions/{id}/screen?access_token={token}: each binary message is the
// remote screen as an image, drawn on the canvas at the remote resolution; a text message back is
// one input as JSON, in remote pixels. A click on the canvas captures the mouse and keyboard until
// it loses focus; the wheel zooms the canvas locally.
window.JalnoLiaRemoteDesktop = (function () {
    let socket = null;
    let release = null;

    function connect(canvasId, sessionId, apiBase, token) {
        disconnect();
        const canvas = document.getElementById(canvasId);
        const url = new URL(`${apiBase}/remote-desktop/sessions/${encodeURIComponent(sessionId)}/screen`, location.href);
        url.protocol = url.protocol === 'https:' ? 'wss:' : 'ws:';
        if (token) url.searchParams.set('access_token', token);
        const ws = socket = new WebSocket(url);
        const context = canvas.getContext('2d');
        let drawing = Promise.resolve();
        return new Promise((resolve, reject) => {
            let live = false;
            ws.onmessage = e => {
                if (!(e.data instanceof Blob)) return;
                // Frames are drawn one after the other, in the order they came.
                drawing = drawing.then(async () => {
                    const image = await createImageBitmap(e.data);
                    if (canvas.width !== image.width || canvas.height !== image.height) {
                        canvas.width = image.width;
                        canvas.height = image.height;
                    }
                    context.drawImage(image, 0, 0);
                    image.close();
                    if (!live && socket === ws) {
                        live = true;
                        release = captureInput(canvas, ws);
                        resolve();
                    }
                }).catch(error => { if (!live) { ws.close(); reject(String(error.message ?? error)); } });
            };
            // Rejected with the text alone: an Error would reach the page's message with its stack.
            ws.onclose = e => {
                if (!live) reject(e.reason || `the remote desktop channel closed (code ${e.code})`);
            };
        });
    }

    function captureInput(canvas, ws) {
        let captured = false;
        let zoom = 1;
        const send = input => { if (ws.readyState === WebSocket.OPEN) ws.send(JSON.stringify(input)); };
        // offsetX/Y are CSS pixels of the canvas box, before the zoom's transform; the image is
        // fitted into the box (object-fit: contain), centred.
        const at = e => {
            const scale = Math.min(canvas.clientWidth / canvas.width, canvas.clientHeight / canvas.height);
            const x = (e.offsetX - (canvas.clientWidth - canvas.width * scale) / 2) / scale;
            const y = (e.offsetY - (canvas.clientHeight - canvas.height * scale) / 2) / scale;
            return {
                x: Math.min(canvas.width - 1, Math.max(0, Math.floor(x))),
                y: Math.min(canvas.height - 1, Math.max(0, Math.floor(y))),
            };
        };
        const handlers = {
            mousedown: e => {
                captured = true;
                canvas.focus();
                e.preventDefault();
                send({ type: 'mousedown', button: e.button, ...at(e) });
            },
            mouseup: e => { if (captured) send({ type: 'mouseup', button: e.button, ...at(e) }); },
            mousemove: e => { if (captured) send({ type: 'mousemove', ...at(e) }); },
            keydown: e => {
                if (!captured) return;
                e.preventDefault();
                send({ type: 'keydown', key: e.key, ctrl: e.ctrlKey, alt: e.altKey, meta: e.metaKey });
            },
            blur: () => { captured = false; },
            contextmenu: e => e.preventDefault(),
            wheel: e => {
                e.preventDefault();
                zoom = Math.min(4, Math.max(1, zoom * (e.deltaY < 0 ? 1.25 : 0.8)));
                canvas.style.transformOrigin = `${e.offsetX}px ${e.offsetY}px`;
                canvas.style.transform = zoom === 1 ? '' : `scale(${zoom})`;
            },
        };
        for (const [name, handler] of Object.entries(handlers)) canvas.addEventListener(name, handler, { passive: false });
        return () => {
            for (const [name, handler] of Object.entries(handlers)) canvas.removeEventListener(name, handler, { passive: false });
            canvas.style.transform = '';
        };
    }

    function disconnect() {
        if (release) release();
        release = null;
        if (socket) socket.close();
        socket = null;
    }

    // Rejections would reach the page's click handler, which does not catch them.
    function requestFullscreen(canvasId) {
        const element = document.getElementById(canvasId);
        return element?.requestFullscreen().catch(error => console.warn('Full screen refused:', error));
    }

    return { connect, disconnect, requestFullscreen };
})();

window.JalnoLiaSmartReports = {
    scrollBottom: function (elementId) {
        const element = document.getElementById(elementId);
        if (element) element.scrollTop = element.scrollHeight;
    },
};
