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

// Follows the pointer over the document until it is released. onMove gets the event and the
// movement since the previous event; onEnd runs once on release.
function followPointer(cursor, onMove, onEnd) {
    let lastX = null, lastY = null;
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
