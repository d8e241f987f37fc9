// Customer portal (/portal): a magic link (?token=) shows the licensee's licences, files, coverage and credits.
import { t, h, api, table, form, shell, section } from './kr.js';

const KEY = 'kr_portal_token';
const q = new URLSearchParams(location.search);
if (q.get('token')) { sessionStorage.setItem(KEY, q.get('token')); history.replaceState(null, '', location.pathname); }
const title = t('portal.yourLicenses', 'Your licences');

function requestLink(error) {
  const main = shell(title);
  main.append(h('p', { class: 'error' }, error || ''), section('Sign in with a link by email', form([['email', 'Email', 'email', { required: true }]], 'Send link', async v => {
    await api('POST', '/portal/request-link', { body: v });
    main.append(h('p', {}, 'If this email holds licences, a sign-in link is on its way.'));
  })));
}

async function load() {
  const token = sessionStorage.getItem(KEY);
  if (!token) return requestLink();
  const headers = { 'X-Portal-Token': token };
  const main = shell(title, h('button', { onclick: () => { sessionStorage.removeItem(KEY); requestLink(); } }, 'Sign out'));
  const call = (method, route, id, body) => api(method, route, { params: { id }, headers, body });
  try {
    const list = (await call('GET', '/portal/licenses')).data;
    if (!list.length) main.append(h('p', { class: 'muted' }, 'No licences for this email.'));
    for (const l of list) {
      const out = h('div');
      const show = async (f) => { try { out.replaceChildren(await f()); } catch (x) { out.replaceChildren(h('p', { class: 'error' }, x.message)); } };
      main.append(section(l.product + ' · ' + l.tier + ' · ' + l.status,
        h('p', {}, 'Seats ' + l.used + ' / ' + l.seats + (l.expiryUtc ? ' · expires ' + l.expiryUtc.slice(0, 10) : '')),
        h('p', {},
          h('button', { onclick: () => show(async () => h('code', {}, (await call('GET', '/portal/license/{id}/key', l.id)).data.id)) }, 'Licence key'), ' ',
          h('button', { onclick: () => show(async () => {
            const f = await call('GET', '/portal/license/{id}/file', l.id);
            const a = h('a', { href: URL.createObjectURL(new Blob([f.text], { type: 'application/json' })), download: l.id + '.json' }, 'Save ' + l.id + '.json');
            a.click();
            return a;
          }) }, 'Download licence file'), ' ',
          h('button', { onclick: () => show(async () => {
            const c = (await call('GET', '/portal/license/{id}/coverage', l.id)).data;
            return h('p', {}, c.status || 'No support coverage recorded.', c.supportUntilUtc ? ' · support until ' + c.supportUntilUtc.slice(0, 10) : '');
          }) }, 'Coverage'), ' ',
          h('button', { onclick: () => show(async () => table((await call('GET', '/portal/license/{id}/credits', l.id)).data.pools)) }, 'Credits')),
        out,
        table(l.activations, a => h('button', { onclick: () => show(async () => {
          const r = (await call('POST', '/portal/license/{id}/free-seat', l.id, { machineId: a.machineId })).data;
          if (r.token === 'ok') load();
          return h('p', {}, 'Free seat: ' + r.token);
        }) }, 'Free this seat'))));
    }
  } catch (x) {
    if (x.status === 401) { sessionStorage.removeItem(KEY); return requestLink('This link has expired. Ask for a new one.'); }
    main.append(h('p', { class: 'error' }, x.message));
  }
}

load();
