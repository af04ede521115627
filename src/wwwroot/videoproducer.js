// The plug-in's script module, imported once by Hosting/VideoProducerScript.cs.

const modals = [];

function onModalKey(event) {
    if (event.key !== 'Escape' || modals.length === 0) {
        return;
    }
    // Only the topmost window closes.
    event.preventDefault();
    modals[modals.length - 1].dotNet.invokeMethodAsync('OnEscPressed');
}

/** Puts text on the clipboard; false where the browser refused it. */
export async function copyText(text) {
    try {
        await navigator.clipboard.writeText(text);
        return true;
    } catch {
        const area = document.createElement('textarea');
        area.value = text;
        area.setAttribute('readonly', '');
        area.style.position = 'fixed';
        area.style.opacity = '0';
        document.body.appendChild(area);
        area.select();
        try {
            return document.execCommand('copy');
        } catch {
            return false;
        } finally {
            area.remove();
        }
    }
}

/** Focuses the element with this id, where there is one. */
export function focusElement(id) {
    document.getElementById(id)?.focus();
}

/** Focuses the element with this id and says whether there was one to focus. */
export function focusElementIfPresent(id) {
    const element = document.getElementById(id);
    if (!element) {
        return false;
    }
    element.focus();
    return document.activeElement === element;
}

/** Moves the caret of the text box with this id after its last character, so typing carries on from there. */
export function placeCaretAtEnd(id) {
    const element = document.getElementById(id);
    if (!element) {
        return;
    }
    const end = element.value.length;
    element.setSelectionRange(end, end);
}

/**
 * Stops the browser's own handling of these keys on the element, such as an arrow key moving the
 * caret or scrolling the page, while the page still hears them. Registering again replaces the keys.
 */
export function preventDefaultKeys(element, keys) {
    if (!element) {
        return;
    }
    if (!element.vpPreventedKeys) {
        element.addEventListener('keydown', event => {
            if (element.vpPreventedKeys.includes(event.key)) {
                event.preventDefault();
            }
        });
    }
    element.vpPreventedKeys = keys;
}

/**
 * Places a suggestion list against its box: below it, or above it where there is more room there
 * than the list needs below, and no taller than the room it has.
 */
export function placeSuggestionList(boxID, listID) {
    const box = document.getElementById(boxID);
    const list = document.getElementById(listID);
    if (!box || !list) {
        return;
    }
    if (getComputedStyle(box).position === 'static') {
        box.style.position = 'relative';
    }
    const rect = box.getBoundingClientRect();
    const below = window.innerHeight - rect.bottom;
    const above = rect.top;
    const opensAbove = below < list.scrollHeight && above > below;
    list.style.position = 'absolute';
    list.style.left = '0';
    list.style.right = '0';
    list.style.top = opensAbove ? 'auto' : '100%';
    list.style.bottom = opensAbove ? '100%' : 'auto';
    list.style.maxHeight = `${Math.max(0, (opensAbove ? above : below) - 8)}px`;
    list.style.overflowY = 'auto';
}

/**
 * Focuses the first element inside the element with this id that matches a selector, trying the
 * selectors in order, so the first one that finds something decides.
 */
export function focusFirstIn(id, selectors) {
    const container = document.getElementById(id);
    if (!container) {
        return;
    }
    for (const selector of selectors) {
        const element = container.querySelector(selector);
        if (element) {
            element.focus();
            return;
        }
    }
}

/** Scrolls the element with this id into view. */
export function scrollIntoViewByID(id) {
    document.getElementById(id)?.scrollIntoView({ block: 'nearest', behavior: 'smooth' });
}

/** Shows the end of a long path in a text box. */
export function scrollInputToEnd(id) {
    const input = document.getElementById(id);
    if (input) {
        input.scrollLeft = input.scrollWidth;
    }
}

/** Registers an open modal window, so Escape closes the topmost one. */
export function modalRegister(id, dotNet, card) {
    if (modals.length === 0) {
        document.addEventListener('keydown', onModalKey);
    }
    modals.push({ id, dotNet, card, opener: document.activeElement });
}

/** Moves focus into the window: its first field or button, else the window itself. */
export function modalFocus(card) {
    const first = card?.querySelector(
        'input:not([disabled]), textarea:not([disabled]), select:not([disabled]), button:not([disabled]):not(.vp-modal-close), [href]');
    (first ?? card)?.focus();
}

/** Forgets a closed modal window. */
export function modalUnregister(id) {
    const index = modals.findIndex(modal => modal.id === id);
    if (index >= 0) {
        modals.splice(index, 1);
    }
    if (modals.length === 0) {
        document.removeEventListener('keydown', onModalKey);
    }
}

const shotKeyListeners = new Map();

/** Whether keys typed into this element are its own text: a text box, a list or an editable area. */
function isTyping(element) {
    return element instanceof HTMLTextAreaElement
        || element instanceof HTMLSelectElement
        || (element instanceof HTMLInputElement && !['button', 'checkbox', 'radio', 'submit', 'reset'].includes(element.type))
        || element?.isContentEditable === true;
}

/**
 * Hears a shot screen's keys while focus is inside it and not in a field or an open modal window:
 * Alt+ArrowLeft and Alt+ArrowRight go to the previous and the next shot, Escape goes back.
 * Registering the same screen again replaces its keys.
 */
export function shotKeysRegister(id, dotNet) {
    shotKeysUnregister(id);
    const listener = event => {
        const screen = document.getElementById(id);
        if (!screen || !screen.contains(event.target) || modals.length > 0 || isTyping(event.target)) {
            return;
        }
        const action = event.altKey && event.key === 'ArrowLeft' ? 'previous'
            : event.altKey && event.key === 'ArrowRight' ? 'next'
            : !event.altKey && event.key === 'Escape' ? 'back'
            : null;
        if (!action) {
            return;
        }
        event.preventDefault();
        dotNet.invokeMethodAsync('OnShotKey', action);
    };
    document.addEventListener('keydown', listener);
    shotKeyListeners.set(id, listener);
}

/** Stops hearing a shot screen's keys. */
export function shotKeysUnregister(id) {
    const listener = shotKeyListeners.get(id);
    if (listener) {
        document.removeEventListener('keydown', listener);
        shotKeyListeners.delete(id);
    }
}
