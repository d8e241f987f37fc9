// Shared helpers of the UI pages: the config UiShell embeds, DOM building, calls to the service's routes.
export const cfg = window.KR_CONFIG || {};
export const t = (key, fallback) => (cfg.strings && cfg.strings[key]) || fallback;

export function h(tag, attrs, ...kids) {
  const el = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (v !== null && v !== undefined && v !== false) el.setAttribute(k, v === true ? '' : v);
  }
  for (const kid of kids.flat()) if (kid !== null && kid !== undefined && kid !== false) el.append(kid);
  return el;
}

// Calls a route as Main maps it: '{name}' segments are filled from params. Throws with the server's message.
export async function api(method, route, { params = {}, body, headers = {} } = {}) {
  const url = route.replace(/\{(\w+)\}/g, (_, k) => encodeURIComponent(params[k]));
  const res = await fetch(url, { method, body: body && JSON.stringify(body),
    headers: { ...headers, ...(body ? { 'Content-Type': 'application/json' } : {}) } });
  const text = await res.text();
  let data = text;
  try { data = text ? JSON.parse(text) : null; } catch { /* not JSON */ }
  if (!res.ok) {
    const err = new Error((data && (data.error || data.message || data.detail || data.title)) || res.status + ' ' + res.statusText);
    err.status = res.status;
    throw err;
  }
  return { data, text };
}

// A JSON list as a table, columns from the first row; actions(row) adds a last cell.
export function table(rows, actions) {
  if (!rows || !rows.length) return h('p', { class: 'muted' }, 'None.');
  const cols = Object.keys(rows[0]);
  const cell = v => v === null || v === undefined ? '' : typeof v === 'object' ? JSON.stringify(v) : String(v);
  return h('table', {},
    h('thead', {}, h('tr', {}, cols.map(c => h('th', {}, c)), actions ? h('th') : null)),
    h('tbody', {}, rows.map(r => h('tr', {}, cols.map(c => h('td', {}, cell(r[c]))), actions ? h('td', {}, actions(r)) : null))));
}

// A form of named inputs; submit(values) runs on submit and its error is shown under the form.
export function form(fields, label, submit) {
  const msg = h('div', { class: 'error' });
  const f = h('form', {}, fields.map(([name, text, type = 'text', extra = {}]) =>
    h('label', {}, text, type === 'select' ? h('select', { name }, extra.options.map(o => h('option', { value: o }, o)))
      : h('input', { name, type, ...extra }))), h('button', { type: 'submit' }, label), msg);
  f.addEventListener('submit', async e => {
    e.preventDefault();
    msg.textContent = '';
    try { await submit(Object.fromEntries(new FormData(f))); } catch (x) { msg.textContent = x.message; }
  });
  return f;
}

// Page chrome: brand logo, name, page title, support link and an optional right-hand control.
export function shell(title, right) {
  const b = cfg.brand || {};
  const root = document.getElementById('kr-root');
  const main = h('main');
  root.replaceChildren(h('header', {}, b.logoUrl ? h('img', { src: b.logoUrl, alt: '' }) : null,
    h('strong', {}, b.name || 'Valvoria'), h('span', { class: 'grow' }, title),
    b.supportUrl ? h('a', { href: b.supportUrl }, 'Support') : null, right || null), main);
  return main;
}

export const section = (title, ...kids) => h('section', {}, h('h2', {}, title), ...kids);
