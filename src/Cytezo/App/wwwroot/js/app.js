// Helpers the CyteZo components call through IJSRuntime ("cytezo.*").
window.cytezo = (function () {
    const keyHandlers = new Map();
    const resizeHandlers = new Map();

    // Only the shortcuts ScanView answers go to .NET; the browser's own use of them is stopped.
    document.addEventListener('keydown', function (e) {
        const ctrl = e.ctrlKey || e.metaKey;
        const k = e.key;
        const wanted = k === 'F5' || k === 'Escape' || (ctrl && (k === 'r' || k === 'R' || k === 'f' || k === 'F'));
        if (!wanted || keyHandlers.size === 0) return;
        if (k !== 'Escape') e.preventDefault();
        keyHandlers.forEach(function (ref) { ref.invokeMethodAsync('OnGlobalKey', k, ctrl); });
    });

    function notifyResize() {
        resizeHandlers.forEach(function (ref) { ref.invokeMethodAsync('OnBrowserResize'); });
    }
    let resizeTimer = 0;
    window.addEventListener('resize', function () {
        clearTimeout(resizeTimer);
        resizeTimer = setTimeout(notifyResize, 60);
    });

    // The splitter between tree and visualisation: drag to set the width of the visualisation.
    document.addEventListener('pointerdown', function (e) {
        const sp = e.target.closest && e.target.closest('.splitter');
        const pane = sp && sp.nextElementSibling;
        if (!pane) return;
        e.preventDefault();
        const startX = e.clientX, startW = pane.getBoundingClientRect().width;
        function move(ev) {
            const w = Math.max(260, Math.min(window.innerWidth - 320, startW - (ev.clientX - startX)));
            pane.style.width = w + 'px';
        }
        function up() {
            document.removeEventListener('pointermove', move);
            document.removeEventListener('pointerup', up);
            notifyResize();
        }
        document.addEventListener('pointermove', move);
        document.addEventListener('pointerup', up);
    });

    return {
        onKey: function (ref, token) { keyHandlers.set(token, ref); },
        offKey: function (token) { keyHandlers.delete(token); },
        onResize: function (ref, token) { resizeHandlers.set(token, ref); },
        offResize: function (token) { resizeHandlers.delete(token); },
        focus: function (selector) {
            const el = document.querySelector(selector);
            if (el) { el.focus(); if (el.select) el.select(); }
        },
        viewport: function () { return [window.innerWidth, window.innerHeight]; },
        measure: function (el) {
            if (!el || !el.getBoundingClientRect) return [0, 0];
            const r = el.getBoundingClientRect();
            return [r.width, r.height];
        },
        copyText: async function (text) {
            try {
                await navigator.clipboard.writeText(text);
            } catch {
                const ta = document.createElement('textarea');
                ta.value = text;
                ta.style.position = 'fixed';
                ta.style.opacity = '0';
                document.body.appendChild(ta);
                ta.select();
                document.execCommand('copy');
                ta.remove();
            }
        }
    };
})();
