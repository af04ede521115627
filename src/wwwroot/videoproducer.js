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

/**
 * Forgets a closed modal window. Focus that went with the window goes back to the control that
 * opened it, while that control is still on the page.
 */
export function modalUnregister(id) {
    const index = modals.findIndex(modal => modal.id === id);
    if (index >= 0) {
        const [{ card, opener }] = modals.splice(index, 1);
        const active = document.activeElement;
        if (opener?.isConnected && !card?.contains(opener)
            && (!active || active === document.body || !active.isConnected || card?.contains(active))) {
            opener.focus();
        }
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

/**
 * Watches focus leaving an element: once focus has gone somewhere outside it, the method of that
 * name is called on the component. Focus that only left the window, and stays inside the element
 * for when the window comes back, is not a leave. Registering the same element again replaces the
 * watch.
 */
export function watchFocusLeave(element, dotNet, method) {
    if (!element) {
        return;
    }
    element.vpFocusLeaveStop?.();
    const listener = event => {
        if (event.relatedTarget && element.contains(event.relatedTarget)) {
            return;
        }
        // Where focus went is only certain once the focus change is over.
        setTimeout(() => {
            if (element.contains(document.activeElement)) {
                return;
            }
            dotNet.invokeMethodAsync(method).catch(() => { });
        }, 0);
    };
    element.addEventListener('focusout', listener);
    element.vpFocusLeaveStop = () => element.removeEventListener('focusout', listener);
}

/**
 * Lets a pane's splitter be dragged: the pane it controls (its aria-controls) takes the width from
 * its own edge to the pointer, the media pane on the left of its splitter, any other on the right.
 * Each width goes to the component's OnDragged with the widest a pane may be; OnWindowMeasured gets
 * that widest width at once and whenever the window is resized. A pane may be as wide as its
 * workspace save the room the work pane and the other side pane need at their narrowest
 * (aria-valuemin). Registering the same splitter again replaces the first registration.
 */
export function panelSplitter(handle, dotNet, side) {
    if (!handle) {
        return;
    }
    handle.vpSplitterStop?.();
    const minimum = Number(handle.getAttribute('aria-valuemin')) || 240;
    const maximum = () => {
        const workspace = handle.parentElement;
        return workspace ? Math.max(minimum, Math.floor(workspace.clientWidth - 2 * minimum)) : 0;
    };
    const call = (method, ...args) => dotNet.invokeMethodAsync(method, ...args).catch(() => stop());

    let dragging = null;
    let pendingWidth = null;
    let frame = 0;

    const widthAt = x => {
        const pane = document.getElementById(handle.getAttribute('aria-controls'));
        if (!pane) {
            return null;
        }
        const rect = pane.getBoundingClientRect();
        return Math.round(side === 'media' ? x - rect.left : rect.right - x);
    };
    const send = () => {
        frame = 0;
        if (pendingWidth !== null) {
            const width = pendingWidth;
            pendingWidth = null;
            call('OnDragged', width, maximum());
        }
    };
    const onPointerDown = event => {
        if (event.button !== 0) {
            return;
        }
        // No text is selected while dragging; the splitter takes focus as a click would give it.
        event.preventDefault();
        handle.focus();
        handle.setPointerCapture(event.pointerId);
        dragging = event.pointerId;
    };
    const onPointerMove = event => {
        if (dragging !== event.pointerId) {
            return;
        }
        const width = widthAt(event.clientX);
        if (width === null) {
            return;
        }
        // One width a frame reaches the page, the latest.
        pendingWidth = width;
        if (!frame) {
            frame = requestAnimationFrame(send);
        }
    };
    const onPointerEnd = event => {
        if (dragging !== event.pointerId) {
            return;
        }
        dragging = null;
        if (handle.hasPointerCapture(event.pointerId)) {
            handle.releasePointerCapture(event.pointerId);
        }
        if (frame) {
            cancelAnimationFrame(frame);
            send();
        }
    };
    const onResize = () => {
        // A splitter taken off the page (its pane put away) stops listening.
        if (!handle.isConnected) {
            stop();
            return;
        }
        call('OnWindowMeasured', maximum());
    };
    function stop() {
        handle.removeEventListener('pointerdown', onPointerDown);
        handle.removeEventListener('pointermove', onPointerMove);
        handle.removeEventListener('pointerup', onPointerEnd);
        handle.removeEventListener('pointercancel', onPointerEnd);
        window.removeEventListener('resize', onResize);
        if (frame) {
            cancelAnimationFrame(frame);
            frame = 0;
        }
        delete handle.vpSplitterStop;
    }

    handle.addEventListener('pointerdown', onPointerDown);
    handle.addEventListener('pointermove', onPointerMove);
    handle.addEventListener('pointerup', onPointerEnd);
    handle.addEventListener('pointercancel', onPointerEnd);
    window.addEventListener('resize', onResize);
    handle.vpSplitterStop = stop;
    call('OnWindowMeasured', maximum());
}

// ----- Drag and drop ---------------------------------------------------------------------------
//
// The markup names what can be dragged and where it can go:
//   data-drag-item="kind:id"       something that can be picked up (a media tile, a keyframe card);
//   data-drag-handle               where an item that has one is picked up by (a card's grip);
//   data-drag-zone="zone"          where a dragged item can be let go;
//   data-drag-accepts="kind,kind"  the kinds of item the zone is for, so a zone inside another one
//                                  that does not take the kind leaves it to the outer one;
//   data-axis="x" | "y" | "none"   how the zone's [data-drag-slot] children are lined up, so a drop
//                                  says where among them it goes (the insert index);
//   data-drag-refusal="text"       what is shown while the zone refuses the item.
// The workspace decides: CanDrop while the item is over a zone, OnDragDropped once it is let go,
// refusals included, so the page can say why nothing happened.

const dragRoots = new Map();

/** How far, in pixels, the pointer moves before a press becomes a drag, so a click stays a click. */
const dragThreshold = 5;

/** The kind part of an item's "kind:id". */
function dragKindOf(itemID) {
    const separator = itemID.indexOf(':');
    return separator > 0 ? itemID.slice(0, separator) : '';
}

/** The innermost zone under the point, inside the root, that takes this kind of item. */
function dragZoneAt(root, element, kind) {
    let zone = element?.closest('[data-drag-zone]');
    while (zone && root.contains(zone)) {
        const accepts = (zone.getAttribute('data-drag-accepts') ?? '').split(',').map(part => part.trim());
        if (accepts.includes(kind)) {
            return zone;
        }
        zone = zone.parentElement?.closest('[data-drag-zone]');
    }
    return null;
}

/**
 * Where among the zone's slots a drop at the point goes: the number of slots before the point
 * along the zone's axis, not counting the slot the dragged item came from, so letting an item go
 * where it was names its own place. A zone with no axis gives 0.
 */
function dragInsertIndex(zone, item, x, y) {
    const axis = zone.getAttribute('data-axis');
    if (axis !== 'x' && axis !== 'y') {
        return 0;
    }
    let index = 0;
    for (const slot of zone.querySelectorAll('[data-drag-slot]')) {
        if (slot.closest('[data-drag-zone]') !== zone || slot.contains(item)) {
            continue;
        }
        const rect = slot.getBoundingClientRect();
        const middle = axis === 'x' ? rect.left + rect.width / 2 : rect.top + rect.height / 2;
        if ((axis === 'x' ? x : y) > middle) {
            index++;
        }
    }
    return index;
}

/**
 * Lets the items inside this root be dragged onto its zones, asking the component (CanDrop,
 * OnDragDropped) what each drop does. Registering a root again replaces its first registration;
 * a root no longer on the page is let go of.
 */
export function dragInit(root, dotNet) {
    if (!root) {
        return;
    }
    dragDispose(root);

    let press = null;
    let drag = null;

    const markZone = (zone, state) => {
        if (zone) {
            if (state) {
                zone.setAttribute('data-drag-over', state);
            } else {
                zone.removeAttribute('data-drag-over');
            }
        }
    };
    const showRefusal = (text, x, y) => {
        if (!text) {
            drag.label?.remove();
            drag.label = null;
            return;
        }
        if (!drag.label) {
            drag.label = document.createElement('div');
            drag.label.setAttribute('aria-hidden', 'true');
            drag.label.style.cssText = 'position:fixed;z-index:2000;pointer-events:none;padding:0.125rem 0.375rem;'
                + 'background:Canvas;color:CanvasText;border:1px solid currentColor;border-radius:0.25rem;';
            document.body.appendChild(drag.label);
        }
        drag.label.textContent = text;
        drag.label.style.left = `${x + 14}px`;
        drag.label.style.top = `${y + 14}px`;
    };
    /** Shows what the zone under the pointer makes of the item, as far as the component has said. */
    const showVerdict = () => {
        const zone = drag.zone;
        const verdict = zone ? drag.verdicts.get(zone.getAttribute('data-drag-zone')) : undefined;
        markZone(zone, verdict === undefined ? 'pending' : verdict ? 'accepts' : 'refuses');
        document.body.style.cursor = !zone || verdict === false ? 'not-allowed' : verdict ? 'copy' : 'grabbing';
        showRefusal(zone && verdict === false ? zone.getAttribute('data-drag-refusal') : null, drag.x, drag.y);
    };
    const ask = zone => {
        const name = zone.getAttribute('data-drag-zone');
        if (drag.verdicts.has(name) || drag.asked.has(name)) {
            return;
        }
        drag.asked.add(name);
        const current = drag;
        dotNet.invokeMethodAsync('CanDrop', drag.itemID, name)
            .then(accepted => {
                current.verdicts.set(name, accepted === true);
                if (drag === current && drag.zone === zone) {
                    showVerdict();
                }
            })
            .catch(() => current.verdicts.set(name, false));
    };
    const moveTo = (x, y) => {
        drag.x = x;
        drag.y = y;
        const zone = dragZoneAt(root, document.elementFromPoint(x, y), drag.kind);
        if (zone !== drag.zone) {
            markZone(drag.zone, null);
            drag.zone = zone;
            if (zone) {
                ask(zone);
            }
        }
        showVerdict();
    };
    const swallowClick = event => {
        event.preventDefault();
        event.stopPropagation();
    };
    const end = () => {
        document.removeEventListener('pointermove', onPointerMove, true);
        document.removeEventListener('pointerup', onPointerUp, true);
        document.removeEventListener('pointercancel', cancel, true);
        document.removeEventListener('keydown', onKeyDown, true);
        document.removeEventListener('selectstart', swallowClick, true);
        press = null;
        if (!drag) {
            return;
        }
        markZone(drag.zone, null);
        drag.item.removeAttribute('data-dragging');
        drag.label?.remove();
        document.body.style.cursor = drag.cursor;
        drag = null;
    };
    function cancel() {
        end();
    }
    function onKeyDown(event) {
        if (event.key === 'Escape' && drag) {
            event.preventDefault();
            event.stopPropagation();
            end();
        }
    }
    function onPointerMove(event) {
        if (!press || event.pointerId !== press.pointerId) {
            return;
        }
        if (!drag) {
            if (Math.hypot(event.clientX - press.x, event.clientY - press.y) < dragThreshold) {
                return;
            }
            const source = press.item.parentElement?.closest('[data-drag-zone]');
            drag = {
                item: press.item,
                itemID: press.itemID,
                kind: dragKindOf(press.itemID),
                sourceZone: source && root.contains(source) ? source.getAttribute('data-drag-zone') : '',
                zone: null,
                verdicts: new Map(),
                asked: new Set(),
                label: null,
                cursor: document.body.style.cursor,
                x: event.clientX,
                y: event.clientY,
            };
            drag.item.setAttribute('data-dragging', '');
            window.getSelection()?.removeAllRanges();
            document.addEventListener('selectstart', swallowClick, true);
        }
        event.preventDefault();
        moveTo(event.clientX, event.clientY);
    }
    function onPointerUp(event) {
        if (!press || event.pointerId !== press.pointerId) {
            return;
        }
        const finished = drag;
        if (finished) {
            moveTo(event.clientX, event.clientY);
        }
        const zone = finished?.zone;
        const insertIndex = zone ? dragInsertIndex(zone, finished.item, event.clientX, event.clientY) : 0;
        end();
        if (!finished) {
            return;
        }
        // The click that follows letting go belongs to the drag, not to what lies under it.
        window.addEventListener('click', swallowClick, true);
        setTimeout(() => window.removeEventListener('click', swallowClick, true), 0);
        if (zone) {
            dotNet.invokeMethodAsync('OnDragDropped', finished.itemID, finished.sourceZone,
                zone.getAttribute('data-drag-zone'), insertIndex).catch(() => { });
        }
    }
    const onPointerDown = event => {
        if (event.button !== 0 || !event.isPrimary || press) {
            return;
        }
        const item = event.target.closest?.('[data-drag-item]');
        const itemID = item?.getAttribute('data-drag-item');
        if (!item || !itemID || !root.contains(item)) {
            return;
        }
        // An item with a handle is picked up only by it; one without, anywhere but its controls.
        const handles = item.querySelectorAll('[data-drag-handle]');
        if (handles.length > 0) {
            if (![...handles].some(handle => handle.contains(event.target))) {
                return;
            }
        } else {
            const control = event.target.closest('button, input, textarea, select, a[href], [contenteditable="true"]');
            if (control && control !== item && item.contains(control)) {
                return;
            }
        }
        press = { item, itemID, pointerId: event.pointerId, x: event.clientX, y: event.clientY };
        document.addEventListener('pointermove', onPointerMove, true);
        document.addEventListener('pointerup', onPointerUp, true);
        document.addEventListener('pointercancel', cancel, true);
        document.addEventListener('keydown', onKeyDown, true);
    };
    // The page's own dragging of the items (a tile marked draggable, a picture) would take the
    // pointer away from this one.
    const onNativeDragStart = event => {
        if (event.target.closest?.('[data-drag-item]')) {
            event.preventDefault();
        }
    };

    root.addEventListener('pointerdown', onPointerDown);
    root.addEventListener('dragstart', onNativeDragStart);
    dragRoots.set(root, () => {
        end();
        root.removeEventListener('pointerdown', onPointerDown);
        root.removeEventListener('dragstart', onNativeDragStart);
    });
}

/** Stops the dragging dragInit set up on this root, and on any root no longer on the page. */
export function dragDispose(root) {
    for (const [registered, stop] of [...dragRoots]) {
        if (registered === root || !registered.isConnected) {
            stop();
            dragRoots.delete(registered);
        }
    }
}
