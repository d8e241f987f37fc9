// Platform console (/platform): the operator's tenants and plan catalog, with the platform token.
import { cfg, t, h, api, table, form, shell, section } from './kr.js';

const KEY = 'kr_platform_token';
const title = t('ui.plat.title', 'Platform');

async function load() {
  const token = sessionStorage.getItem(KEY);
  if (!cfg.operatorMode) return shell(title).append(h('p', { class: 'muted' }, t('err.platformDisabled', 'Not an operator instance.')));
  if (!token) return shell(title).append(section('Platform token', form([['token', 'Token', 'password']], 'Sign in', v => {
    sessionStorage.setItem(KEY, v.token); load();
  })));
  const main = shell(title, h('button', { onclick: () => { sessionStorage.removeItem(KEY); load(); } }, 'Sign out'));
  const headers = { 'X-Admin-Token': token };
  try {
    const [tenants, plans] = await Promise.all([api('GET', '/platform/tenants', { headers }), api('GET', '/platform/plans', { headers })]);
    const created = h('div');
    main.append(section('Tenants', table(tenants.data), created,
      form([['name', 'Name'], ['slug', 'Slug'], ['plan', 'Plan', 'select', { options: plans.data.plans.map(p => p.key) }], ['ownerEmail', 'Owner email', 'email']], 'Create tenant', async v => {
        const r = await api('POST', '/platform/tenants', { headers, body: v });
        await load();
        document.querySelector('main').append(section('Created (the owner token is shown once)', h('pre', {}, JSON.stringify(r.data, null, 2))));
      })));
    main.append(section('Plans', table(plans.data.plans)));
  } catch (x) {
    if (x.status === 401) sessionStorage.removeItem(KEY);
    main.append(h('p', { class: 'error' }, x.message));
  }
}

load();
