// Το script της εφαρμογής στις σελίδες του ΦΣΑ (μπαίνει σε κάθε σελίδα, AddScriptToExecuteOnDocumentCreated):
// read() διαβάζει τη σελίδα (FsaPageInfo), login() συμπληρώνει τη φόρμα σύνδεσης, submit() καταχωρεί γραμμές
// μέσω των φορμών του ίδιου του site (νέα εγγραφή ή επεξεργασία της υπάρχουσας) και στέλνει FsaMessage
// με window.chrome.webview.postMessage. Ρυθμίσεις στο window.tordaFsaOptions (από το fsa-profile.json).
(function () {
    'use strict';
    if (window.top !== window || window.tordaFsa) return;
    var o = window.tordaFsaOptions || {};
    var months = ['ιανουαρ', 'φεβρουαρ', 'μαρτ', 'απριλ', 'μαι', 'ιουν', 'ιουλ', 'αυγουστ', 'σεπτεμβρ', 'οκτωβρ', 'νοεμβρ', 'δεκεμβρ'];
    var cancelled = false, listening = false;

    function text(el) { return el ? (el.innerText || el.textContent || '').replace(/\s+/g, ' ').trim() : ''; }
    function plain(s) { return (s || '').toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, ''); }
    function has(url, fragment) { return !!fragment && url.toLowerCase().indexOf(fragment.toLowerCase()) >= 0; }
    function pathOf(url) { return new URL(url, location.href).pathname.replace(/\/+$/, '').toLowerCase(); }
    function post(message) { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(message); }

    function money(s) {
        s = (s || '').replace(/[^\d.,-]/g, '');
        if (!/\d/.test(s)) return null;
        s = o.decimalSeparator === ',' ? s.replace(/\./g, '').replace(',', '.') : s.replace(/,/g, '');
        var n = parseFloat(s);
        return isNaN(n) ? null : n;
    }

    function alerts(doc) {
        var list = [];
        doc.querySelectorAll('.alert, .validation-summary-errors, .field-validation-error, [role=alert]').forEach(function (a) {
            var s = text(a);
            if (s && list.indexOf(s) < 0) list.push(s);
        });
        return list;
    }

    // Ο μήνας της σελίδας: «Μήνας υποβολής: 05/2026» ή «Μάιος 2026».
    function period(t) {
        var p = plain(t), m = /(?:μηνας|μηνος|περιοδος)[^\d\n]{0,40}?(\d{1,2})\s*\/\s*(20\d\d)/.exec(p);
        if (m) return [+m[2], +m[1]];
        for (var i = 0; i < 12; i++) {
            m = new RegExp(months[i] + '\\S*\\s+(20\\d\\d)').exec(p);
            if (m) return [+m[1], i + 1];
        }
        return [0, 0];
    }

    function options(doc) {
        var select = doc.querySelector(o.codeSelectSelector || 'select'), list = [];
        if (!select) return list;
        for (var i = 0; i < select.options.length; i++) {
            var op = select.options[i], t = op.textContent.replace(/\s+/g, ' ').trim(), m = /^(\d+)\s*[-–:.]?\s*(.*)$/.exec(t);
            if (m) list.push({ code: m[1], name: m[2], value: op.value });
        }
        return list;
    }

    function entries(doc) {
        var list = [];
        doc.querySelectorAll('table tbody tr').forEach(function (tr) {
            var cells = tr.querySelectorAll('td'), code = text(cells[0]);
            if (cells.length < 3 || !/^\d+$/.test(code)) return;
            var cell = tr.querySelector('td.amount') || cells[2];
            var e = { code: code, name: text(cells[1]), amountText: text(cell), amount: money(text(cell)), editId: null, deleteId: null };
            tr.querySelectorAll('a[href]').forEach(function (a) {
                var href = new URL(a.getAttribute('href'), location.href).href;
                if (o.editUrlPrefix && href.toLowerCase().indexOf(o.editUrlPrefix.toLowerCase()) === 0) e.editId = href.substring(o.editUrlPrefix.length);
                else if (/delete|διαγραφ/.test(plain(href + ' ' + text(a)))) e.deleteId = href.split('/').pop();
            });
            list.push(e);
        });
        return list;
    }

    function termsBox(form) {
        var boxes = form.querySelectorAll('input[type=checkbox]');
        for (var i = 0; i < boxes.length; i++) {
            var b = boxes[i], label = b.closest('label') || (b.id && document.querySelector('label[for="' + b.id + '"]'));
            if (/ορους|ορων|terms|αποδεχ/.test(plain(b.name + ' ' + b.id + ' ' + text(label)))) return b;
        }
        return boxes.length === 1 ? boxes[0] : null;
    }

    function read() {
        var url = location.href, path = pathOf(url), t = text(document.body), pw = document.querySelector('input[type=password]');
        var list = o.listPath ? pathOf(o.listPath) : null;
        var kind = pw ? 'login'
            : has(url, o.finalizePath) ? 'finalize'
            : has(url, o.createUrl) ? 'create'
            : has(url, o.editUrlPrefix) ? 'edit'
            : list && (path === list || path === list + '/index') ? 'list' : 'other';
        var p = period(t), total = /Σύνολο\s*:?\s*(-?[\d.,]*\d)/.exec(t), codeSum = /Άθροισμα κωδικών\s*:?\s*(\d+)/i.exec(t);
        var mail = pw ? null : /[\w.+-]+@[\w-]+(\.[\w-]+)+/.exec(t);
        return {
            url: url, kind: kind, periodYear: p[0], periodMonth: p[1],
            entries: kind === 'list' ? entries(document) : [], codeOptions: options(document),
            errorText: alerts(document).join(' ') || null,
            siteTotal: total ? money(total[1]) : null, siteCodeSum: codeSum ? +codeSum[1] : null,
            acceptTermsPresent: !!(pw && termsBox(pw.form || document)), userEmail: mail ? mail[0] : null
        };
    }

    function set(el, value) {
        el.value = value;
        el.dispatchEvent(new Event('input', { bubbles: true }));
        el.dispatchEvent(new Event('change', { bubbles: true }));
    }

    function login(email, password, acceptTerms) {
        var pw = document.querySelector('input[type=password]');
        if (!pw) return false;
        var form = pw.form || document;
        var user = form.querySelector('input[type=email]') || form.querySelector('input[name*=mail i], input[id*=mail i], input[type=text]');
        if (user) set(user, email);
        set(pw, password);
        var box = termsBox(form);
        if (box && acceptTerms && !box.checked) box.click();
        var button = form.querySelector('button[type=submit], input[type=submit], button:not([type])');
        if (button) button.click(); else if (pw.form) pw.form.submit();
        return true;
    }

    async function load(url, init) {
        var response = await fetch(url, Object.assign({ credentials: 'same-origin' }, init || {}));
        var doc = new DOMParser().parseFromString(await response.text(), 'text/html');
        return { response: response, doc: doc, url: response.url || url };
    }

    // Μία γραμμή: η φόρμα της νέας εγγραφής (ή της επεξεργασίας), συμπληρωμένη και υποβεβλημένη όπως θα την υπέβαλλε ο χρήστης.
    async function save(line) {
        var url = line.editId ? o.editUrlPrefix + line.editId : o.createUrl;
        var page = await load(url);
        if (page.doc.querySelector('input[type=password]') || has(page.url, o.loginPath)) {
            throw { fatal: true, message: 'Η σύνδεση στο ΦΣΑ έληξε· συνδεθείτε ξανά στη σελίδα και πατήστε ξανά «Καταχώριση στο ΦΣΑ».' };
        }
        var select = page.doc.querySelector(o.codeSelectSelector), amount = page.doc.querySelector(o.amountInputSelector);
        if (!select || !amount || !amount.form) {
            return { code: line.code, ok: false, error: (alerts(page.doc).join(' ') || 'η φόρμα του ΦΣΑ δεν έχει τα πεδία ταμείου και ποσού') + ' (' + page.url + ')' };
        }
        var option = options(page.doc).filter(function (x) { return x.code === line.code; })[0];
        if (!option) return { code: line.code, ok: false, codeMissing: true, error: 'ο κωδικός ' + line.code + ' δεν υπάρχει στη λίστα ταμείων του ΦΣΑ.' };
        var form = amount.form, data = new FormData(form), button = form.querySelector(o.submitSelector || '[type=submit]');
        data.set(select.name, option.value);
        data.set(amount.name, line.amount.toFixed(2).replace('.', o.decimalSeparator || '.'));
        if (button && button.name) data.set(button.name, button.value);
        var action = new URL(form.getAttribute('action') || page.url, page.url).href;
        var result = await load(action, { method: 'POST', body: new URLSearchParams(data) });
        if (!result.response.ok || result.doc.querySelector(o.amountInputSelector)) {
            return { code: line.code, ok: false, error: alerts(result.doc).join(' ') || ('HTTP ' + result.response.status) };
        }
        return { code: line.code, ok: true };
    }

    // lines: [{code, amount, editId}]· μια γραμμή κάθε φορά, με διακοπή ανάμεσα στις γραμμές.
    async function submit(lines) {
        cancelled = false;
        if (!listening && window.chrome && window.chrome.webview) {
            listening = true;
            window.chrome.webview.addEventListener('message', function (e) { if (e.data && e.data.type === 'cancel') cancelled = true; });
        }
        var results = [], fatal = false, error = null;
        for (var i = 0; i < lines.length && !cancelled && !fatal; i++) {
            post({ type: 'progress', phase: 'submit', done: i + 1, total: lines.length, code: lines[i].code });
            try {
                results.push(await save(lines[i]));
            } catch (e) {
                fatal = !!e.fatal || e instanceof TypeError;
                error = e.message || String(e);
                if (!e.fatal) results.push({ code: lines[i].code, ok: false, error: error });
            }
        }
        var saved = results.filter(function (r) { return r.ok; }).length;
        post({ type: 'done', phase: 'check', ok: saved === lines.length, done: saved, total: lines.length, results: results,
               cancelled: results.length < lines.length && cancelled, fatal: fatal, error: error });
    }

    window.tordaFsa = {
        read: read,
        login: login,
        submit: function (lines) { submit(lines); return lines.length; }
    };
})();
