// On-screen keyboard for the customer display: shows keys at the bottom of the page and types
// into the input or textarea that has focus.
(function () {
    if (document.getElementById('hwc-virtual-keyboard')) return;

    var rows = ['1234567890', 'qwertyuiop', 'asdfghjkl', 'zxcvbnm@.-'];
    var target = null;

    document.addEventListener('focusin', function (e) {
        var el = e.target;
        if (el.tagName === 'TEXTAREA' || el.tagName === 'INPUT') target = el;
    });

    function type(key) {
        if (!target) return;
        var start = target.selectionStart, end = target.selectionEnd;
        try {
            if (key === 'Backspace') {
                if (start === end && start > 0) start = start - 1;
                target.setRangeText('', start, end, 'end');
            } else {
                target.setRangeText(key, start, end, 'end');
            }
        } catch (err) {
            // Inputs without a caret (number, email) are typed at the end.
            target.value = key === 'Backspace' ? target.value.slice(0, -1) : target.value + key;
        }
        target.dispatchEvent(new Event('input', { bubbles: true }));
    }

    var keyboard = document.createElement('div');
    keyboard.id = 'hwc-virtual-keyboard';
    keyboard.style.cssText = 'position:fixed;left:0;right:0;bottom:0;z-index:2147483647;' +
        'background:#ddd;padding:6px;text-align:center;font:20px sans-serif;';

    function addKey(row, label, key) {
        var button = document.createElement('button');
        button.type = 'button';
        button.textContent = label;
        button.style.cssText = 'min-width:48px;height:48px;margin:3px;font:inherit;';
        // Keeps the focus in the field being typed into.
        button.addEventListener('mousedown', function (e) { e.preventDefault(); });
        button.addEventListener('click', function () { type(key); });
        row.appendChild(button);
    }

    rows.forEach(function (keys, i) {
        var row = document.createElement('div');
        keys.split('').forEach(function (k) { addKey(row, k, k); });
        if (i === 0) addKey(row, '\u232B', 'Backspace');
        keyboard.appendChild(row);
    });
    var last = document.createElement('div');
    addKey(last, 'Space', ' ');
    last.lastChild.style.minWidth = '300px';
    keyboard.appendChild(last);

    document.body.appendChild(keyboard);
})()
