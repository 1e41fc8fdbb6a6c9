// Global functions the components call through IJSRuntime. Load after Chart.js and the
// Bootstrap bundle (the Reports page creates bootstrap.Popover instances through eval).
(function () {
    'use strict';

    // Chart.js instances by canvas id.
    const charts = {};

    window.chartHelper = {
        // Draws a chart on the canvas with this id, or updates the one already there. data and
        // options are Chart.js config objects as built in C# (per-dataset "type" gives bar+line
        // mixes; [start, end] pairs give floating bars). silent updates without animation.
        renderOrUpdate: function (canvasId, type, data, options, silent) {
            const canvas = document.getElementById(canvasId);
            if (!canvas || typeof Chart === 'undefined') return;

            let chart = charts[canvasId];
            // Blazor may have replaced the canvas element, or the type changed: start afresh.
            if (chart && (chart.canvas !== canvas || chart.config.type !== type)) {
                chart.destroy();
                chart = undefined;
            }

            if (chart) {
                chart.data = data;
                chart.options = options || {};
                chart.update(silent ? 'none' : undefined);
                return;
            }

            const stale = Chart.getChart(canvas);
            if (stale) stale.destroy();
            charts[canvasId] = new Chart(canvas, { type: type, data: data, options: options || {} });
        },

        // Harmless for an id that has no chart.
        destroyChart: function (canvasId) {
            const chart = charts[canvasId];
            if (chart) {
                chart.destroy();
                delete charts[canvasId];
            }
        }
    };

    function saveBlob(blob, fileName) {
        const url = URL.createObjectURL(blob);
        const anchorElement = document.createElement('a');
        anchorElement.href = url;
        anchorElement.download = fileName ?? '';
        anchorElement.click();
        anchorElement.remove();
        URL.revokeObjectURL(url);
    }

    // Saves a DotNetStreamReference as a file.
    window.downloadFileFromStream = async function (fileName, contentStreamReference) {
        const arrayBuffer = await contentStreamReference.arrayBuffer();
        saveBlob(new Blob([arrayBuffer]), fileName);
    };

    // Saves base64 content as a file of the given content type.
    window.downloadFileFromBase64 = function (fileName, base64, contentType) {
        const binary = atob(base64);
        const bytes = new Uint8Array(binary.length);
        for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
        saveBlob(new Blob([bytes], { type: contentType || 'application/octet-stream' }), fileName);
    };

    window.focusElement = function (id) {
        const element = document.getElementById(id);
        if (element) element.focus();
    };

    window.getBoundingClientRect = function (element) {
        const r = element.getBoundingClientRect();
        return { x: r.x, y: r.y, width: r.width, height: r.height, top: r.top, right: r.right, bottom: r.bottom, left: r.left };
    };

    // Tells the ViewportAspectGuard component whether the window is narrower than minWidth.
    let guardRef = null;
    let guardMinWidth = 0;
    let guardBlocked = null;

    function reportViewport() {
        if (!guardRef) return;
        const blocked = window.innerWidth < guardMinWidth;
        if (blocked === guardBlocked) return;
        guardBlocked = blocked;
        guardRef.invokeMethodAsync('OnViewportAspectChanged', blocked).catch(function () { });
    }

    window.viewportAspectGuard = {
        attach: function (dotNetRef, minWidth) {
            guardRef = dotNetRef;
            guardMinWidth = minWidth;
            guardBlocked = null;
            window.addEventListener('resize', reportViewport);
            reportViewport();
        },
        detach: function () {
            window.removeEventListener('resize', reportViewport);
            guardRef = null;
        }
    };

    // "light" or "dark", through Bootstrap's colour modes.
    window.setTheme = function (theme) {
        document.documentElement.setAttribute('data-bs-theme', theme);
    };
})();
