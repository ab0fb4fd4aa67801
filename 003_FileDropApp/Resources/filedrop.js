// FileDrop pages: forms posted with the antiforgery token, toasts and the server-sent events

window.showToast = (type, title, message) => {
    let box = document.getElementById('toasts');
    if (!box) {
        box = document.createElement('div');
        box.id = 'toasts';
        document.body.append(box);
    }
    const toast = document.createElement('div');
    const heading = document.createElement('strong');
    toast.className = 'toast toast-' + type;
    heading.textContent = title;
    toast.append(heading, ' ', message);
    box.append(toast);
    setTimeout(() => toast.remove(), 6000);
};

async function post(url, body) {
    const token = document.querySelector('meta[name=csrf]').content;
    const response = await fetch(url, { method: 'POST', body, headers: { RequestVerificationToken: token } });
    let text = await response.text();
    try {
        const value = JSON.parse(text);
        text = typeof value === 'string' ? value : value.detail ?? value.title ?? text;
    } catch { }
    return { ok: response.ok, text };
}

// a form with data-ajax posts in the background and shows the response text;
// data-ajax="home" goes to the home page on success, data-done is shown when the response is empty
document.addEventListener('submit', async event => {
    const form = event.target;
    if (!form.matches('[data-ajax]'))
        return;
    event.preventDefault();
    const output = form.querySelector('.result');
    output.textContent = 'Please wait...';
    const result = await post(form.action, new FormData(form));
    if (result.ok && form.dataset.ajax === 'home')
        location.href = '/';
    else if (result.ok)
        form.reset();
    output.textContent = result.text || (result.ok ? form.dataset.done ?? '' : 'Failed.');
    output.className = 'result ' + (result.ok ? 'ok' : 'failed');
});

document.addEventListener('click', async event => {
    const uid = event.target.dataset.delete;
    if (!uid)
        return;
    const result = await post('/file/delete/' + uid);
    if (result.ok)
        document.getElementById('file-' + uid)?.remove();
    showToast(result.ok ? 'success' : 'error', 'Delete', result.text);
});

if (document.body.dataset.sse !== undefined) {
    const uid = '10000000-1000-4000-8000-100000000000'.replace(/[018]/g,
        c => (c ^ crypto.getRandomValues(new Uint8Array(1))[0] & 15 >> c / 4).toString(16));
    const events = new EventSource('/sse?uid=' + uid);
    const flow = document.body.dataset.flow;
    events.addEventListener('token-count', e => document.querySelectorAll('.tokens').forEach(x => x.textContent = e.data));
    events.addEventListener('queue-' + flow, e => document.getElementById('queue').innerHTML = e.data);
    events.addEventListener('processed-' + flow, e => document.getElementById('processed').insertAdjacentHTML('afterbegin', e.data));
    events.addEventListener('custom', e => {
        const toast = /^toast-(\w+): (.*)$/s.exec(e.data);
        if (toast)
            showToast(toast[1], toast[1][0].toUpperCase() + toast[1].slice(1), toast[2]);
    });
}
