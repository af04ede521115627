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
