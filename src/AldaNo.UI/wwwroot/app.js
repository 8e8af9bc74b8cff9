// Page-level functions the components call through IJSRuntime. Served at _content/AldaNo.UI/app.js
// by both hosts (Photino's index.html and the example web host's page).

// Saves base64 content as a file through a temporary download link.
window.downloadFile = function (fileName, contentType, base64) {
    const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    const url = URL.createObjectURL(new Blob([bytes], { type: contentType }));
    const link = document.createElement('a');
    link.href = url;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
};

window.focusElement = function (element) {
    if (!element) return;
    element.focus();
    if (element.select) element.select();
};

window.scrollElemToBottom = function (element) {
    if (element) element.scrollTop = element.scrollHeight;
};

// Keeps the two panes of the side-by-side diff at the same scroll position.
window.initDiffScrollSync = function (left, right) {
    if (!left || !right) return;
    let syncing = false;
    const follow = (from, to) => from.addEventListener('scroll', () => {
        if (syncing) return;
        syncing = true;
        to.scrollTop = from.scrollTop;
        to.scrollLeft = from.scrollLeft;
        syncing = false;
    });
    follow(left, right);
    follow(right, left);
};

// Moves a fixed-position menu back inside the window when it would overflow an edge.
window.clampContextMenu = function (menu) {
    if (!menu) return;
    const margin = 4;
    const rect = menu.getBoundingClientRect();
    if (rect.right > window.innerWidth - margin)
        menu.style.left = Math.max(margin, window.innerWidth - rect.width - margin) + 'px';
    if (rect.bottom > window.innerHeight - margin)
        menu.style.top = Math.max(margin, window.innerHeight - rect.height - margin) + 'px';
};

// Where the last press happened: a drag starts from there, since the calls that start one don't say.
let pressedAt = { x: null, y: null };
document.addEventListener('pointerdown', e => pressedAt = { x: e.clientX, y: e.clientY }, true);

// Follows the pointer over the document until it is released. onMove gets the event and the
// movement since the previous event; onEnd runs once on release.
function followPointer(cursor, onMove, onEnd) {
    let lastX = pressedAt.x, lastY = pressedAt.y;
    const previousSelect = document.body.style.userSelect;
    const previousCursor = document.body.style.cursor;
    document.body.style.userSelect = 'none';
    if (cursor) document.body.style.cursor = cursor;
    const move = e => {
        const dx = lastX === null ? 0 : e.clientX - lastX;
        const dy = lastY === null ? 0 : e.clientY - lastY;
        lastX = e.clientX;
        lastY = e.clientY;
        onMove(e, dx, dy);
    };
    const up = e => {
        document.removeEventListener('pointermove', move);
        document.removeEventListener('pointerup', up);
        document.body.style.userSelect = previousSelect;
        document.body.style.cursor = previousCursor;
        onEnd(e);
    };
    document.addEventListener('pointermove', move);
    document.addEventListener('pointerup', up);
}

// A splitter drag: reports each step to dotNet[moveMethod] and the release to dotNet[endMethod].
// The .NET reference is made for this one drag, so it is released afterwards.
function splitterDrag(dotNet, moveMethod, endMethod, vertical) {
    followPointer(vertical ? 'row-resize' : 'col-resize',
        (e, dx, dy) => { const d = vertical ? dy : dx; if (d !== 0) dotNet.invokeMethodAsync(moveMethod, d); },
        () => dotNet.invokeMethodAsync(endMethod).finally(() => dotNet.dispose()));
}

window.startSidebarResize = dotNet => splitterDrag(dotNet, 'OnSidebarResize', 'EndSidebarResize', false);
window.startPropertiesPanelResize = dotNet => splitterDrag(dotNet, 'OnPropertiesResize', 'EndPropertiesResize', false);
window.startProjectsPaneResize = dotNet => splitterDrag(dotNet, 'OnProjectsPaneResize', 'EndProjectsPaneResize', false);
window.startDaxAssistantResize = dotNet => splitterDrag(dotNet, 'OnDaxAssistantResize', 'EndDaxAssistantResize', false);
window.startDaxEditorResize = dotNet => splitterDrag(dotNet, 'OnDaxEditorResize', 'EndDaxEditorResize', true);

// Diagram table card resize: reports the pointer position; the card keeps its own start point.
window.startNodeResize = function (nodeRef) {
    followPointer('nwse-resize',
        e => nodeRef.invokeMethodAsync('OnResizeMove', e.clientX, e.clientY),
        () => nodeRef.invokeMethodAsync('OnResizeEnd'));
};

// Drag from a column's port to another column: on release, reports the column under the pointer
// (its data-table and data-column), or nulls when it is not over a column.
window.startColumnDrag = function (nodeRef, table, column) {
    followPointer('crosshair', () => { }, e => {
        const target = document.elementFromPoint(e.clientX, e.clientY)?.closest('[data-column]:not(.measure-row)');
        nodeRef.invokeMethodAsync('OnColumnDragEnd', target?.dataset.table ?? null, target?.dataset.column ?? null);
    });
};

// ---- Diagram export --------------------------------------------------------------------------

const escapeXml = s => String(s).replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));
const isPainted = color => color && color !== 'transparent' && !/rgba\(.*,\s*0\)$/.test(color);

// The diagram under host as a standalone SVG document: the link layers as they are (their computed
// colours written in), and the HTML table cards as the rectangles and text seen on screen. The
// picture spans every node and link, also those scrolled out of view.
function diagramSvg(host) {
    const shapes = [];
    let minX = Infinity, minY = Infinity, maxX = -Infinity, maxY = -Infinity;
    const grow = r => {
        if (!r.width && !r.height) return;
        minX = Math.min(minX, r.left); minY = Math.min(minY, r.top);
        maxX = Math.max(maxX, r.right); maxY = Math.max(maxY, r.bottom);
    };

    for (const layer of host.querySelectorAll('svg')) {
        if (layer.parentElement.closest('svg')) continue;
        const r = layer.getBoundingClientRect();
        const clone = layer.cloneNode(true);
        const originals = [...layer.querySelectorAll('*')], copies = [...clone.querySelectorAll('*')];
        originals.forEach((el, i) => {
            const cs = getComputedStyle(el);
            for (const p of ['stroke', 'fill', 'stroke-width', 'stroke-dasharray', 'opacity', 'font-size', 'font-family'])
                copies[i].style.setProperty(p, cs.getPropertyValue(p));
            if (el instanceof SVGGraphicsElement && cs.display !== 'none') grow(el.getBoundingClientRect());
        });
        clone.setAttribute('overflow', 'visible');
        shapes.push({ x: r.left, y: r.top, w: r.width, h: r.height, svg: clone });
    }

    const boxes = [], texts = [];
    for (const el of host.querySelectorAll('*')) {
        if (el.closest('svg')) continue;
        const cs = getComputedStyle(el);
        if (cs.display === 'none' || cs.visibility === 'hidden') continue;
        const r = el.getBoundingClientRect();
        if (!r.width || !r.height) continue;
        const fill = isPainted(cs.backgroundColor) ? cs.backgroundColor : 'none';
        const stroke = parseFloat(cs.borderTopWidth) > 0 && cs.borderTopStyle !== 'none' ? cs.borderTopColor : 'none';
        if (fill !== 'none' || stroke !== 'none') {
            boxes.push({ r, fill, stroke, radius: parseFloat(cs.borderTopLeftRadius) || 0 });
            grow(r);
        }
        for (const node of el.childNodes) {
            if (node.nodeType !== Node.TEXT_NODE || !node.textContent.trim()) continue;
            const range = document.createRange();
            range.selectNodeContents(node);
            const t = range.getBoundingClientRect();
            texts.push({ t, text: node.textContent.trim(), cs });
            grow(t);
        }
    }

    if (minX === Infinity) { const r = host.getBoundingClientRect(); grow(r); }
    const pad = 16, ox = minX - pad, oy = minY - pad;
    const width = Math.ceil(maxX - minX + 2 * pad), height = Math.ceil(maxY - minY + 2 * pad);
    let background = 'white';
    for (let el = host; el; el = el.parentElement) {
        const bg = getComputedStyle(el).backgroundColor;
        if (isPainted(bg)) { background = bg; break; }
    }

    const out = [`<svg xmlns="http://www.w3.org/2000/svg" width="${width}" height="${height}" viewBox="0 0 ${width} ${height}">`,
        `<rect width="100%" height="100%" fill="${background}"/>`];
    // Links first: on screen their layer lies under the table cards.
    for (const s of shapes) {
        s.svg.setAttribute('x', s.x - ox); s.svg.setAttribute('y', s.y - oy);
        s.svg.setAttribute('width', s.w); s.svg.setAttribute('height', s.h);
        out.push(new XMLSerializer().serializeToString(s.svg));
    }
    for (const b of boxes)
        out.push(`<rect x="${b.r.left - ox}" y="${b.r.top - oy}" width="${b.r.width}" height="${b.r.height}" rx="${b.radius}" fill="${b.fill}" stroke="${b.stroke}"/>`);
    for (const { t, text, cs } of texts)
        out.push(`<text x="${t.left - ox}" y="${t.top - oy + t.height * 0.78}" fill="${cs.color}" font-size="${cs.fontSize}" font-weight="${cs.fontWeight}" font-family="${escapeXml(cs.fontFamily)}" font-style="${cs.fontStyle}">${escapeXml(text)}</text>`);
    out.push('</svg>');
    return { svg: out.join('\n'), width, height };
}

window.exportDiagramSvg = host => diagramSvg(host).svg;

// The same picture drawn at scale times its size, as base64 PNG (no data: prefix).
window.exportDiagramPng = (host, scale) => new Promise((resolve, reject) => {
    const { svg, width, height } = diagramSvg(host);
    const image = new Image();
    image.onload = () => {
        const canvas = document.createElement('canvas');
        canvas.width = Math.ceil(width * scale);
        canvas.height = Math.ceil(height * scale);
        const context = canvas.getContext('2d');
        context.scale(scale, scale);
        context.drawImage(image, 0, 0);
        resolve(canvas.toDataURL('image/png').split(',')[1]);
    };
    image.onerror = () => reject(new Error('The diagram picture could not be drawn.'));
    image.src = 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(svg);
});
