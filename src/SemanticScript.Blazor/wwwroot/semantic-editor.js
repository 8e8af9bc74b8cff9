// Browser side of the SemanticEditor component: caret and range geometry (measured on a hidden copy
// of the textarea), selection, scroll sync, clipboard, and the key and hover listeners that call the
// component's [JSInvokable] methods OnEditorKey and OnHover.

const copiedStyles = ['boxSizing', 'width', 'height', 'borderTopWidth', 'borderRightWidth', 'borderBottomWidth',
    'borderLeftWidth', 'borderStyle', 'paddingTop', 'paddingRight', 'paddingBottom', 'paddingLeft', 'fontFamily',
    'fontSize', 'fontWeight', 'fontStyle', 'lineHeight', 'letterSpacing', 'tabSize', 'whiteSpace', 'textIndent'];

/** A hidden div laid over the textarea with its box and font, holding the given text. */
function createMirror(textarea, text) {
    const style = getComputedStyle(textarea);
    const mirror = document.createElement('div');
    for (const name of copiedStyles) mirror.style[name] = style[name];
    Object.assign(mirror.style, {
        position: 'absolute', visibility: 'hidden', overflow: 'hidden', whiteSpace: 'pre',
        top: textarea.offsetTop + 'px', left: textarea.offsetLeft + 'px'
    });
    mirror.textContent = text;
    textarea.parentElement.appendChild(mirror);
    return mirror;
}

function lineHeightOf(textarea) {
    const value = parseFloat(getComputedStyle(textarea).lineHeight);
    return isNaN(value) ? parseFloat(getComputedStyle(textarea).fontSize) * 1.2 : value;
}

/** Rect of text[start, end) relative to the textarea's padding box, not scrolled. */
function measure(textarea, start, end) {
    const mirror = createMirror(textarea, textarea.value.substring(0, start));
    const span = document.createElement('span');
    span.style.display = 'inline-block';
    span.textContent = textarea.value.substring(start, end) || '\u200b';
    mirror.appendChild(span);
    const rect = { top: span.offsetTop, left: span.offsetLeft, width: end > start ? span.offsetWidth : 0, height: lineHeightOf(textarea) };
    mirror.remove();
    return rect;
}

/** Text offset under a viewport point, found on an invisible copy laid over the textarea; -1 when outside the text. */
function offsetAtPoint(textarea, clientX, clientY) {
    const mirror = createMirror(textarea, textarea.value + '\u200b');
    Object.assign(mirror.style, { visibility: 'visible', opacity: '0', zIndex: '2147483647' });
    mirror.scrollTop = textarea.scrollTop;
    mirror.scrollLeft = textarea.scrollLeft;
    let node = null, offset = -1;
    if (document.caretPositionFromPoint) {
        const pos = document.caretPositionFromPoint(clientX, clientY);
        if (pos) { node = pos.offsetNode; offset = pos.offset; }
    } else if (document.caretRangeFromPoint) {
        const range = document.caretRangeFromPoint(clientX, clientY);
        if (range) { node = range.startContainer; offset = range.startOffset; }
    }
    mirror.remove();
    return node && node.parentNode === mirror ? Math.min(offset, textarea.value.length) : -1;
}

export function getCaretCoordinates(textarea, caretOffset) {
    const rect = measure(textarea, caretOffset, caretOffset);
    return {
        top: textarea.offsetTop + textarea.clientTop + rect.top - textarea.scrollTop,
        left: textarea.offsetLeft + textarea.clientLeft + rect.left - textarea.scrollLeft,
        lineHeight: rect.height
    };
}

export function syncScroll(textarea, pre, lineNumbers) {
    pre.scrollTop = textarea.scrollTop;
    pre.scrollLeft = textarea.scrollLeft;
    lineNumbers.scrollTop = textarea.scrollTop;
}

export function setSelectionRange(textarea, start, end) {
    textarea.setSelectionRange(start, end);
}

export function setValue(textarea, value) {
    textarea.value = value;
}

export function applyEdit(textarea, value, selStart, selEnd, focus) {
    const { scrollTop, scrollLeft } = textarea;
    textarea.value = value;
    textarea.scrollTop = scrollTop;
    textarea.scrollLeft = scrollLeft;
    if (selStart !== null && selStart !== undefined) textarea.setSelectionRange(selStart, selEnd ?? selStart);
    if (focus) textarea.focus();
}

export function getSelectionStart(textarea) {
    return textarea.selectionStart;
}

export function getSelectionRange(textarea) {
    return { start: textarea.selectionStart, end: textarea.selectionEnd };
}

export function getSelectedText(textarea) {
    return textarea.value.substring(textarea.selectionStart, textarea.selectionEnd);
}

export function setupEditor(textarea, tabSize, dotNetRef) {
    textarea.parentElement.style.tabSize = tabSize;
    if (!dotNetRef) return;

    textarea.addEventListener('keydown', e => {
        const ctrl = e.ctrlKey || e.metaKey;
        let command = null;
        if (textarea.dataset.completion === 'open' && ['ArrowUp', 'ArrowDown', 'Enter', 'Tab', 'Escape'].includes(e.key)) command = e.key;
        else if (ctrl && e.code === 'Space') command = 'Complete';
        else if (ctrl && e.key === '/') command = 'ToggleComment';
        else if (ctrl && (e.key === 'f' || e.key === 'h')) command = e.key === 'f' ? 'Find' : 'Replace';
        else if (e.shiftKey && e.altKey && e.code === 'KeyF') command = 'Format';
        else if (textarea.readOnly || ctrl || e.altKey || e.shiftKey) return;
        else if (e.key === 'Enter') command = 'Enter';
        else if (e.key === 'Tab') {
            e.preventDefault();
            textarea.setRangeText('\t', textarea.selectionStart, textarea.selectionEnd, 'end');
            textarea.dispatchEvent(new Event('input', { bubbles: true }));
            return;
        }
        if (!command) return;
        e.preventDefault();
        dotNetRef.invokeMethodAsync('OnEditorKey', command, textarea.selectionStart, textarea.selectionEnd);
    });

    let timer = 0;
    textarea.addEventListener('mousemove', e => {
        clearTimeout(timer);
        timer = setTimeout(() => {
            const box = textarea.parentElement.getBoundingClientRect();
            dotNetRef.invokeMethodAsync('OnHover', offsetAtPoint(textarea, e.clientX, e.clientY), e.clientX - box.left, e.clientY - box.top);
        }, 400);
    });
    textarea.addEventListener('mouseleave', () => {
        clearTimeout(timer);
        dotNetRef.invokeMethodAsync('OnHover', -1, 0, 0);
    });
}

export function scrollSelectedIntoView(popup) {
    popup?.querySelector('.selected')?.scrollIntoView({ block: 'nearest' });
}

export function revealSelection(textarea, start, end) {
    textarea.setSelectionRange(start, end);
    const rect = measure(textarea, start, end);
    if (rect.top < textarea.scrollTop || rect.top + rect.height > textarea.scrollTop + textarea.clientHeight)
        textarea.scrollTop = Math.max(0, rect.top - textarea.clientHeight / 2);
    if (rect.left < textarea.scrollLeft || rect.left + rect.width > textarea.scrollLeft + textarea.clientWidth)
        textarea.scrollLeft = Math.max(0, rect.left - textarea.clientWidth / 2);
}

export function focusElement(element, selectAll) {
    element.focus();
    if (selectAll && element.select) element.select();
}

export function getRangeRect(textarea, start, end) {
    return measure(textarea, start, end);
}

export function getRangeRects(textarea, ranges) {
    return ranges.map(([start, end]) => measure(textarea, start, end));
}

export function getPointInElement(element, clientX, clientY) {
    const box = element.getBoundingClientRect();
    return { x: clientX - box.left + element.scrollLeft, y: clientY - box.top + element.scrollTop };
}

export async function clipboardWriteText(textarea, text) {
    try {
        await navigator.clipboard.writeText(text);
        return true;
    } catch {
        return false;
    }
}

export async function clipboardReadText(textarea) {
    try {
        return await navigator.clipboard.readText();
    } catch {
        return '';
    }
}
