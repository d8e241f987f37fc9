// Tenant dashboard (/ and /dashboard): sign-in, then the instance licence, products and licences.
import { cfg, t, h, api, table, form, shell, section } from './kr.js';

const KEY = 'kr_admin_token';
// An OAuth sign-in comes back as /dashboard#kr_session=... or #kr_error=...
const frag = new URLSearchParams(location.hash.slice(1));
if (frag.get('kr_session')) sessionStorage.setItem(KEY, frag.get('kr_session'));
if (location.hash) history.replaceState(null, '', location.pathname);
const headers = () => ({ 'X-Admin-Token': sessionStorage.getItem(KEY) || '' });
const title = t('dash.licensing', 'Licensing');

function notice() {
  const s = cfg.selfLicense;
  return s && s.msg && s.tone !== 'active' && s.tone !== 'off' ? h('div', { class: 'notice' }, s.msg) : null;
}

function signIn(error) {
  const main = shell(title);
  const a = cfg.auth || {};
  main.before(notice() || '');
  main.append(h('p', { class: 'error' }, error || ''));
  const done = token => { sessionStorage.setItem(KEY, token); load(); };
  if (a.password) main.append(section('Sign in', form([['email', 'Email', 'email'], ['password', 'Password', 'password']], 'Sign in', async v => {
    const c = (await api('POST', '/auth/login', { body: v })).data;
    main.append(section('Authenticator code',
      c.firstEnrollment ? h('p', {}, 'Add this key to your authenticator app: ', h('code', {}, c.secret)) : null,
      form([['code', 'Code', 'text', { inputmode: 'numeric', autocomplete: 'one-time-code' }]], 'Verify', async m =>
        done((await api('POST', '/auth/mfa', { body: { ...v, code: m.code } })).data.token))));
  })));
  if (a.supabase) main.append(section('Sign in with your account', form([['email', 'Email', 'email'], ['password', 'Password', 'password']], 'Sign in', async v => {
    const res = await fetch(cfg.supabase.url.replace(/\/$/, '') + '/auth/v1/token?grant_type=password',
      { method: 'POST', headers: { apikey: cfg.supabase.anonKey, 'Content-Type': 'application/json' }, body: JSON.stringify(v) });
    const s = await res.json();
    if (!res.ok) throw new Error(s.error_description || s.msg || 'Sign-in failed.');
    done((await api('POST', '/auth/session', { body: { accessToken: s.access_token } })).data.token);
  })));
  for (const p of ['google', 'github']) if (a[p]) main.append(h('p', {}, h('a', { href: '/auth/oauth/' + p }, 'Sign in with ' + (p === 'google' ? 'Google' : 'GitHub'))));
  main.append(section('Admin token', form([['token', 'Token', 'password']], 'Use token', v => done(v.token))));
}

async function load() {
  if (!sessionStorage.getItem(KEY)) return signIn();
  const out = h('button', { onclick: () => { sessionStorage.removeItem(KEY); signIn(); } }, 'Sign out');
  const main = shell(title, out);
  main.before(notice() || '');
  try {
    const [self, products, licenses] = await Promise.all([
      api('GET', '/admin/self-license', { headers: headers() }),
      api('GET', '/admin/products', { headers: headers() }),
      api('GET', '/admin/licenses', { headers: headers() })]);
    const s = self.data;
    main.append(section('This instance', h('p', {}, [s.edition, s.phase, s.message].filter(Boolean).join(' · ')),
      s.instantTrial && s.instantTrial.available ? h('button', { onclick: async () => {
        try { await api('POST', '/admin/self-license/instant-trial', { headers: headers() }); location.reload(); }
        catch (x) { alert(x.message); } } }, 'Start the ' + s.instantTrial.days + '-day trial') : null));
    main.append(section('Products', table(products.data.map(p => ({ slug: p.slug, name: p.name, licenses: p.licenses, active: p.active }))),
      form([['name', 'Name'], ['slug', 'Slug'], ['description', 'Description']], 'Add product', async v => {
        await api('POST', '/admin/products', { headers: headers(), body: v }); load();
      })));
    main.append(section('Licences', table(licenses.data.licenses),
      products.data.length ? form([['product', 'Product', 'select', { options: products.data.map(p => p.slug) }], ['licensee', 'Licensee'],
        ['contactEmail', 'Contact email', 'email'], ['seats', 'Seats', 'number', { value: 1, min: 1 }], ['expiryUtc', 'Expires (UTC)', 'date']], 'Issue licence', async v => {
        await api('POST', '/admin/licenses', { headers: headers(), body: { ...v, seats: Number(v.seats), expiryUtc: v.expiryUtc || null } });
        load();
      }) : null));
  } catch (x) {
    if (x.status === 401) { sessionStorage.removeItem(KEY); return signIn(x.message); }
    main.append(h('p', { class: 'error' }, x.message));
  }
}

if (frag.get('kr_error')) signIn(frag.get('kr_error')); else load();
