/*
 * Produces the whole first-run setup wizard as one self-contained HTML string, with its styles,
 * inline SVG marks and script embedded, so the page needs no other asset except the favicon.
 * Render encodes the two caller strings and turns the three flags into data attributes. The inline
 * script reads those attributes at load to decide which database panel to show. It then walks
 * three steps in order, posting JSON to /setup/validate-license, then /setup/test-db or
 * /setup/quick-start, and finally /setup/apply. A reply carrying an admin token opens step 3.
 * Without a token, or once the token is confirmed saved, the script polls /dashboard before
 * navigating there.
 */
using System.Net;

namespace Valvoria.IssuingService;

/// <summary>
/// The clone-and-run onboarding wizard, served at <c>/setup</c> whenever the instance isn't configured yet
/// (no admin token / database / license). An open-source operator ends up here rather than getting the managed
/// install bundle, so this page assumes <i>zero</i> service-operations knowledge: it tells them exactly what to
/// do, writes what it's given, and hands back the secrets to store. No placeholder secrets, no cert or Caddy or
/// restart steps — the service writes its own config and restarts itself.
/// </summary>
public static class SetupPage
{
    // The Valvoria brand mark inlined (no external asset on the stateless setup service); the same mark the dashboard uses.
    internal const string LogoSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 200 200\" width=\"28\" height=\"28\" fill=\"none\" role=\"img\" aria-label=\"Valvoria\"><rect x=\"10\" y=\"10\" width=\"180\" height=\"180\" rx=\"42\" fill=\"#0F172A\"/><g stroke-width=\"20\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M68 106 L98 142 L156 70\" stroke=\"#22C55E\"/><path d=\"M54 60 V146\" stroke=\"#FFFFFF\"/><path d=\"M60 112 L106 66\" stroke=\"#FFFFFF\"/></g></svg>";

    /// <summary>
    /// Inserted into the markup unencoded, so it must stay well-formed SVG. The ico class fixes it
    /// at 16 by 16 pixels, and the currentColor stroke takes the colour of the surrounding text,
    /// which .aside sets to the brand ink.
    /// </summary>
    private const string InfoIco = "<svg class=\"ico\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"8\" cy=\"8\" r=\"6\"/><path d=\"M8 7v4M8 5h.01\"/></svg>";
    /// <summary>
    /// Follows the same sizing and colour rules as InfoIco. It is used only in the
    /// database-already-configured note shown when dbNeeded is false.
    /// </summary>
    private const string CheckIco = "<svg class=\"ico\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3.5 8.5l3 3 6-7\"/></svg>";

    /// <summary>
    /// Builds the complete setup page as one HTML document. When dbNeeded is false, the database
    /// card is hidden, the already-configured note is shown, and step 2 can continue at once.
    /// quickStartAvailable only matters when dbNeeded is true. It decides whether the operator
    /// first chooses between the built-in database and their own, or goes straight to the
    /// connection-string form. When trialAvailable is false, the edition radios are not emitted,
    /// the step 1 guide text changes, the key field is always visible, and apply always sends
    /// startTrial as false. The page posts JSON to the /setup endpoints and expects JSON replies
    /// carrying ok, and optionally message, error, warning and adminToken.
    /// </summary>
    public static string Render(string requestKeyUrl, string version, bool licenseNeeded, bool dbNeeded, bool quickStartAvailable,
                                bool trialAvailable = false)
    {
        // Encoded because the URL lands inside a double-quoted href attribute. HtmlEncode escapes
        // quotes, ampersands and angle brackets, so the value cannot close the attribute or open a
        // tag. A null argument comes back as null, which the interpolation renders as empty.
        var requestKeySafe = WebUtility.HtmlEncode(requestKeyUrl);
        // The version gets the same encoding because it appears as page text in the header. It is
        // the only other caller-supplied string; the flags are rendered as fixed "1" or "0"
        // values.
        var versionSafe = WebUtility.HtmlEncode(version);
        // The $$ raw string keeps single braces in the CSS and script literal, so only
        // double-brace holes are interpolated. In the script, okD starts true when no database is
        // needed. Otherwise the step 2 primary button stays disabled until test-db or quick-start
        // replies ok. The applied flag blocks a second apply while one is pending, and it is
        // cleared on failure so the operator can retry. goDashboard retries once a second. After
        // 180 failed tries, about three minutes, it navigates to /dashboard anyway.
        return $$"""
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1"/>
<meta name="robots" content="noindex"/>
<link rel="icon" href="/favicon.svg" type="image/svg+xml">
<title>Set up Valvoria</title>
<style>
  :root{
    --bg:#F8FAFC; --surface:#FFFFFF; --surface-2:#F1F5F9; --surface-3:#E7ECF3;
    --border:#E2E8F0; --border-strong:#CBD5E1;
    --ink:#0F172A; --ink-2:#334155; --ink-3:#64748B;
    --brand:#16A34A; --brand-soft:#DCFCE7; --brand-ink:#15803D; --brand-tint:#F0FDF4;
    --ok:#15803D; --ok-soft:#DCFCE7; --warn:#B45309; --warn-soft:#FEF3C7; --err:#B91C1C; --err-soft:#FEE2E2;
    --shadow:0 1px 2px rgba(15,23,42,.06),0 10px 30px rgba(15,23,42,.08);
    --r-sm:7px; --r-md:11px; --r-lg:16px;
    --font:-apple-system,BlinkMacSystemFont,"Segoe UI",Roboto,Helvetica,Arial,sans-serif;
    --mono:ui-monospace,SFMono-Regular,"SF Mono",Menlo,Consolas,monospace;
  }
  @media (prefers-color-scheme:dark){:root{
    --bg:#0B1220; --surface:#111A2E; --surface-2:#172238; --surface-3:#1F2B45;
    --border:#243149; --border-strong:#334155;
    --ink:#E6EBF3; --ink-2:#B8C2D3; --ink-3:#8A97AD;
    --brand:#22C55E; --brand-soft:#0F2E1D; --brand-ink:#4ADE80; --brand-tint:#0E2016;
    --ok:#4ADE80; --ok-soft:#0F2E1D; --warn:#FBBF24; --warn-soft:#3A2A05; --err:#F87171; --err-soft:#3F1414;
    --shadow:0 1px 2px rgba(0,0,0,.4),0 14px 40px rgba(0,0,0,.45);
    color-scheme:dark;
  }
  }
  *{box-sizing:border-box}
  body{margin:0;background:var(--bg);color:var(--ink);font:15px/1.55 var(--font);padding:28px 16px 64px}
  .page{max-width:680px;margin:0 auto}
  .brand{display:flex;align-items:center;gap:9px;font-weight:800;font-size:18px;letter-spacing:-.01em;margin-bottom:16px}
  .brand svg{display:block;border-radius:8px}
  .brand b{color:var(--brand-ink)}
  /* wizard shell */
  .wz{background:var(--surface);border:1px solid var(--border);border-radius:var(--r-lg);box-shadow:var(--shadow);overflow:hidden}
  .wz-head{padding:20px 24px 16px;background:linear-gradient(180deg,var(--brand-tint),transparent);border-bottom:1px solid var(--border)}
  .wz-eyebrow{font-size:11px;font-weight:700;letter-spacing:.09em;text-transform:uppercase;color:var(--brand-ink)}
  .wz-title{font-size:21px;font-weight:750;letter-spacing:-.02em;margin:4px 0 6px}
  .wz-lead{margin:0;color:var(--ink-3);font-size:14px;line-height:1.5}
  .steps{display:flex;align-items:center;padding:14px 24px;border-bottom:1px solid var(--border);overflow-x:auto}
  .steps .s{display:flex;align-items:center;gap:8px;color:var(--ink-3);font-size:12.5px;font-weight:600;white-space:nowrap}
  .steps .s.on{color:var(--ink);font-weight:700}
  .steps .s.done{color:var(--ink-2)}
  .steps .n{flex:none;width:24px;height:24px;border-radius:50%;background:var(--surface-3);color:var(--ink-3);display:grid;place-items:center;font-size:12px;font-weight:700}
  .steps .s.on .n{background:var(--brand);color:#fff;box-shadow:0 0 0 4px var(--brand-soft)}
  .steps .s.done .n{background:var(--ok);color:#fff}
  .steps .bar{flex:1 1 14px;min-width:12px;height:2px;background:var(--border-strong);margin:0 9px;border-radius:2px}
  .steps .bar.done{background:var(--ok)}
  .body{padding:22px 24px}
  .guide{margin:0 0 14px;font-size:14px;line-height:1.6;color:var(--ink-2)}
  .guide b{color:var(--ink);font-weight:650}
  .aside{display:flex;gap:8px;align-items:flex-start;font-size:13px;color:var(--ink-3);background:var(--surface-2);border:1px solid var(--border);border-radius:var(--r-md);padding:10px 13px;margin:14px 0 0}
  .aside svg{flex:none;margin-top:1px;color:var(--brand-ink)}
  a{color:var(--brand-ink);font-weight:600}
  label.lbl{display:block;font-size:12.5px;font-weight:650;color:var(--ink-2);margin:0 0 6px}
  textarea,input[type=text]{width:100%;font:13px var(--mono);color:var(--ink);background:var(--surface);border:1.5px solid var(--border-strong);border-radius:var(--r-sm);padding:11px 13px;resize:vertical}
  textarea{min-height:88px}
  textarea::placeholder,input::placeholder{color:var(--ink-3);opacity:.85}
  textarea:focus-visible,input:focus-visible{outline:none;border-color:var(--brand);box-shadow:0 0 0 3px var(--brand-soft)}
  .btn{position:relative;display:inline-flex;align-items:center;gap:7px;font:inherit;font-weight:600;font-size:14px;cursor:pointer;border:1.5px solid var(--border-strong);background:var(--surface);color:var(--ink);padding:10px 16px;border-radius:var(--r-sm);min-height:42px;line-height:1}
  .btn.busy{color:transparent!important;pointer-events:none}
  .btn.busy::after{content:"";position:absolute;top:50%;left:50%;width:16px;height:16px;margin:-8px 0 0 -8px;border:2px solid #fff;border-right-color:transparent;border-radius:50%;animation:spin .7s linear infinite}
  @keyframes spin{to{transform:rotate(360deg)} }
  .btn:hover{background:var(--surface-2)}
  .btn.primary{background:var(--brand);border-color:var(--brand);color:#fff}
  .btn.primary:hover{filter:brightness(.96)}
  .btn.ghost{border-color:transparent;background:transparent;color:var(--ink-2)}
  .btn.ghost:hover{background:var(--surface-2)}
  .btn.small{padding:7px 12px;min-height:34px;font-size:13px}
  .btn:disabled{opacity:.5;cursor:default;pointer-events:none}
  .row{display:flex;gap:10px;flex-wrap:wrap;align-items:center;margin-top:14px}
  .msg{font-size:13px;margin-top:10px;padding:9px 13px;border-radius:var(--r-sm);display:none}
  .msg.ok{display:block;background:var(--ok-soft);color:var(--ok)}
  .msg.err{display:block;background:var(--err-soft);color:var(--err)}
  .msg.warn{display:block;background:var(--warn-soft);color:var(--warn)}
  .banner{background:var(--brand-soft);border:1px solid var(--brand);border-radius:var(--r-md);padding:14px 16px;margin:0 0 16px}
  .banner .t{font-weight:700;color:var(--brand-ink);font-size:14px}
  .banner p{margin:4px 0 0;font-size:13.5px;color:var(--ink-2)}
  .opts{display:grid;grid-template-columns:1fr 1fr;gap:13px}
  @media (max-width:560px){.opts{grid-template-columns:1fr} }
  .opt{border:1.5px solid var(--border-strong);border-radius:var(--r-md);padding:16px;background:var(--surface)}
  .opt h3{margin:0 0 4px;font-size:14.5px}
  .opt p{margin:0 0 12px;font-size:12.5px;color:var(--ink-3);line-height:1.45}
  .tokfield{display:flex;gap:8px;align-items:stretch;margin:2px 0 12px}
  .tokfield code{flex:1;min-width:0;background:var(--surface-2);border:1.5px solid var(--border-strong);border-radius:var(--r-sm);padding:12px 13px;font:13px var(--mono);word-break:break-all;color:var(--ink)}
  .tkwarn{font-size:12.5px;color:var(--warn);background:var(--warn-soft);border:1px solid var(--warn);border-radius:var(--r-sm);padding:10px 13px;margin:0 0 14px}
  .chk{display:flex;align-items:center;gap:9px;font-weight:600;font-size:14px;margin:0;cursor:pointer}
  .chk input{width:17px;height:17px;flex:none;accent-color:var(--brand)}
  .opt-tag{display:inline-block;font-size:10.5px;font-weight:700;letter-spacing:.04em;text-transform:uppercase;color:var(--ink-3);background:var(--surface-3);border:1px solid var(--border);border-radius:999px;padding:1px 7px;margin-left:6px;vertical-align:middle}
  .cmp{font-size:13px;font-weight:600}
  .foot{display:flex;align-items:center;justify-content:space-between;gap:10px;padding:14px 24px;border-top:1px solid var(--border);background:var(--surface-2)}
  .foot .stepn{font-size:12.5px;color:var(--ink-3);font-weight:600}
  .ico{width:16px;height:16px;flex:none}
</style>
</head>
<body>
<div class="page" data-licreq="0" data-trialavail="{{(trialAvailable ? "1" : "0")}}" data-db="{{(dbNeeded ? "1" : "0")}}" data-quick="{{(quickStartAvailable ? "1" : "0")}}">
  <div class="brand">{{LogoSvg}} <span>Key<b>right</b></span></div>

  <div class="wz">
    <div class="wz-head">
      <div class="wz-eyebrow">First run</div>
      <h1 class="wz-title">Let's get Valvoria running</h1>
      <p class="wz-lead">Three quick steps and your instance is live. Version {{versionSafe}}.</p>
    </div>

    <div class="steps">
      <div class="s on" id="ind1"><span class="n">1</span> Trial &amp; license</div>
      <span class="bar" id="bar1"></span>
      <div class="s" id="ind2"><span class="n">2</span> Database</div>
      <span class="bar" id="bar2"></span>
      <div class="s" id="ind3"><span class="n">3</span> Admin token</div>
    </div>

    <!-- STEP 1: Trial & license -->
    <section class="body" id="step1">
      {{(trialAvailable ? """
<p class="guide">Choose how to start — you can change your mind any time from the dashboard. <a class="cmp" href="https://delta1labs.com/valvoria/editions" target="_blank" rel="noopener">Compare editions →</a></p>
<div class="opts" id="editionChoice">
  <label class="opt" style="cursor:pointer;display:block">
    <h3><input type="radio" name="edition" value="trial" checked style="margin-right:8px;vertical-align:middle">Try the full edition — free for 3 days</h3>
    <p>Every paid capability — offline / air-gapped activation, SSO, white-label, unlimited licenses — with no key or email. When it ends (or any time you choose) it falls back to the free Community Edition.</p>
  </label>
  <label class="opt" style="cursor:pointer;display:block">
    <h3><input type="radio" name="edition" value="community" style="margin-right:8px;vertical-align:middle">Start with the free Community Edition</h3>
    <p>Real licensing, free: up to 100 active licenses, 1 product, single node, online activation. Start the 3-day full-edition trial later from the dashboard whenever you like.</p>
  </label>
</div>
""" : "")}}
      <div id="licWrap">
        {{(trialAvailable ? "<p class=\"guide\">Already have a Valvoria license or trial key? Paste it below — or leave it blank and continue.</p>" : "<p class=\"guide\">Enter the Valvoria self-hosted license or trial key Bradeto issued you, or leave it blank to run the free Community Edition.</p>")}}
        <label class="lbl" for="lic">License or trial key <span class="opt-tag">Optional</span></label>
        <textarea id="lic" rows="3" placeholder="Paste your Valvoria license or trial key"></textarea>
        <div class="row"><button id="btnLic" class="btn">Validate &amp; save</button></div>
        <div class="msg" id="msgLic"></div>
        <div class="aside">{{InfoIco}}<span>Want longer than 3 days? Request a free <b>30-day trial</b> key — no credit card: <a href="{{requestKeySafe}}" target="_blank" rel="noopener">Request a 30-day trial →</a></span></div>
      </div>
    </section>

    <!-- STEP 2: Database -->
    <section class="body" id="step2" style="display:none">
      <div id="cardDb">
        <p class="guide">Valvoria needs a PostgreSQL database. Pick the built-in one to evaluate in a click, or connect your own for production.</p>
        <div id="dbChoice" class="opts" style="display:none">
          <div class="opt">
            <h3>Use the built-in database</h3>
            <p>One click. Valvoria runs its own PostgreSQL on this machine — nothing to install. Best for evaluating.</p>
            <button id="btnQuick" class="btn primary">Quick start &rarr;</button>
            <div class="msg" id="msgQuick"></div>
          </div>
          <div class="opt">
            <h3>Connect my own PostgreSQL</h3>
            <p>Point Valvoria at a PostgreSQL you run. Give it an empty database; it migrates its own schema.</p>
            <button class="btn" id="btnShowOwn">Enter a connection string &rarr;</button>
          </div>
        </div>
        <div id="ownDb" style="display:none">
          <label class="lbl" for="db">PostgreSQL connection string</label>
          <textarea id="db" placeholder="Host=db.example.com;Port=5432;Database=valvoria;Username=valvoria;Password=...;SSL Mode=Require"></textarea>
          <div class="aside">{{InfoIco}}<span>Valvoria needs <b>PostgreSQL 14+</b> (16 recommended) and an <b>empty database</b> owned by the role you connect as — it runs its own migrations on first start (CREATE/DDL rights required).</span></div>
          <div class="row"><button id="btnDb" class="btn">Test connection</button></div>
          <div class="msg" id="msgDb"></div>
        </div>
      </div>
      <div id="dbDone" class="aside" style="display:none">{{CheckIco}}<span>Database already configured — continue to finish.</span></div>
    </section>

    <!-- STEP 3: Admin token -->
    <section class="body" id="step3" style="display:none">
      <p class="guide">Valvoria is configured and starting. This is your <b>admin token</b> — the password for your dashboard and admin API.</p>
      <label class="lbl">Your admin token <span style="color:var(--ink-3);font-weight:400">(shown only once)</span></label>
      <div class="tokfield"><code id="tokVal"></code><button id="btnCopy" type="button" class="btn">Copy</button></div>
      <div class="tkwarn">It is shown <b>only once</b> — copy and save it now. You will paste it to open the dashboard.</div>
      <label class="chk"><input type="checkbox" id="chkSaved"> I have copied and saved my admin token</label>
      <div class="aside">{{InfoIco}}<span>Next, wire Valvoria into your app: the <a href="https://github.com/Bradeto-labs/valvoria" target="_blank" rel="noopener">code samples on GitHub</a> show how to validate &amp; activate licenses from .NET, Node, Python and Java. You'll also find them under <b>Developers</b> in the dashboard.</span></div>
    </section>

    <!-- footer -->
    <div class="foot">
      <button class="btn ghost" id="backBtn" style="visibility:hidden">&larr; Back</button>
      <span class="stepn" id="stepN">Step 1 of 3</span>
      <button class="btn primary" id="primBtn">Continue &rarr;</button>
    </div>
  </div>
</div>

<script>
(function(){
  var page = document.querySelector('.page');
  var licReq = page.dataset.licreq === '1', needD = page.dataset.db === '1', quick = page.dataset.quick === '1';
  var okL = !licReq, okD = !needD, cur = 1, applied = false;

  if (!needD) { document.getElementById('cardDb').style.display='none'; document.getElementById('dbDone').style.display=''; }
  else if (quick) document.getElementById('dbChoice').style.display='';
  else document.getElementById('ownDb').style.display='';

  // The license/trial key is only relevant when trying the full edition. If the operator picks the free Community
  // Edition, hide the key field entirely (they continue with no key); show it again when they pick the trial.
  var licWrap = document.getElementById('licWrap');
  function syncLic(){ if(!licWrap) return; var sel=document.querySelector('input[name="edition"]:checked'); var show = !sel || sel.value==='trial'; licWrap.style.display = show ? '' : 'none'; }
  Array.prototype.forEach.call(document.querySelectorAll('input[name="edition"]'), function(r){ r.addEventListener('change', syncLic); });
  syncLic();

  function setMsg(id, kind, text){ var m=document.getElementById(id); if(!m) return; m.className='msg '+kind; m.textContent=text; }
  function headers(){ return { 'content-type':'application/json' }; }

  var back = document.getElementById('backBtn'), prim = document.getElementById('primBtn'), stepN = document.getElementById('stepN');
  var chkSaved = document.getElementById('chkSaved');

  function paint(){
    for (var i=1;i<=3;i++){
      var ind = document.getElementById('ind'+i);
      ind.className = 's ' + (i===cur ? 'on' : (i<cur ? 'done' : ''));
      document.getElementById('step'+i).style.display = i===cur ? '' : 'none';
    }
    document.getElementById('bar1').className = 'bar' + (cur>1?' done':'');
    document.getElementById('bar2').className = 'bar' + (cur>2?' done':'');
    stepN.textContent = 'Step ' + cur + ' of 3';
    back.style.visibility = (cur===2) ? 'visible' : 'hidden';   // can only step back from Database to Trial
    if (cur===1){ prim.innerHTML = 'Continue &rarr;'; prim.disabled = false; }
    else if (cur===2){ prim.innerHTML = 'Save &amp; start Valvoria &rarr;'; prim.disabled = !okD; }
    else { prim.innerHTML = 'Open dashboard &rarr;'; prim.disabled = !chkSaved.checked; }
    window.scrollTo(0,0);
  }

  function go(n){ cur=n; paint(); }

  back.addEventListener('click', function(){ if (cur>1 && cur<3) go(cur-1); });

  prim.addEventListener('click', function(){
    if (cur===1){ if (licReq && !okL){ setMsg('msgLic','err','Enter and validate your key to continue — or request a 30-day trial above.'); return; } go(2); return; }
    if (cur===2){ if (okD) apply(); return; }
    if (cur===3){ if (chkSaved.checked) goDashboard(); return; }
  });

  chkSaved.addEventListener('change', function(){ prim.disabled = !chkSaved.checked; });

  // Step 1 — validate & save a key
  var btnLic = document.getElementById('btnLic');
  if (btnLic) btnLic.addEventListener('click', async function(){
    var lic = document.getElementById('lic').value.trim();
    if (!lic){ setMsg('msgLic','err','Paste your license or trial key.'); return; }
    btnLic.disabled=true; setMsg('msgLic','warn','Validating...');
    try {
      var r = await fetch('/setup/validate-license', { method:'POST', headers:headers(), body:JSON.stringify({ license: lic }) });
      var out = await r.json();
      if (r.ok && out.ok){ setMsg('msgLic','ok', out.message || 'Key accepted and saved.'); okL=true; }
      else { setMsg('msgLic','err', out.message || ('HTTP '+r.status)); btnLic.disabled=false; }
    } catch(e){ setMsg('msgLic','err','Could not reach the server.'); btnLic.disabled=false; }
  });

  // Step 2 — database
  var btnShowOwn = document.getElementById('btnShowOwn');
  if (btnShowOwn) btnShowOwn.addEventListener('click', function(){ document.getElementById('ownDb').style.display=''; document.getElementById('dbChoice').style.display='none'; });

  var btnDb = document.getElementById('btnDb');
  if (btnDb) btnDb.addEventListener('click', async function(){
    var db = document.getElementById('db').value.trim();
    if (!db){ setMsg('msgDb','err','Paste your connection string.'); return; }
    btnDb.disabled=true; setMsg('msgDb','warn','Testing connection...');
    try {
      var r = await fetch('/setup/test-db', { method:'POST', headers:headers(), body:JSON.stringify({ db: db }) });
      var out = await r.json();
      if (r.ok && out.ok){ setMsg('msgDb', out.warning ? 'warn':'ok', out.message || 'Connection OK.'); okD=true; prim.disabled=false; }
      else setMsg('msgDb','err', out.message || ('HTTP '+r.status));
      btnDb.disabled=false;
    } catch(e){ setMsg('msgDb','err','Could not reach the server.'); btnDb.disabled=false; }
  });

  var btnQuick = document.getElementById('btnQuick');
  if (btnQuick) btnQuick.addEventListener('click', async function(){
    btnQuick.disabled=true; btnQuick.classList.add('busy'); setMsg('msgQuick','warn','Starting the built-in database... a few seconds.');
    try {
      var r = await fetch('/setup/quick-start', { method:'POST', headers:headers(), body:'{}' });
      var out = await r.json();
      btnQuick.classList.remove('busy');
      if (r.ok && out.ok){ setMsg('msgQuick','ok', out.message || 'Built-in database is ready.'); okD=true; prim.disabled=false; }
      else { setMsg('msgQuick','err', out.message || ('HTTP '+r.status)); btnQuick.disabled=false; }
    } catch(e){ btnQuick.classList.remove('busy'); setMsg('msgQuick','err','Could not reach the server.'); btnQuick.disabled=false; }
  });

  // Step 2 primary — save & start
  async function apply(){
    if (applied) return; applied=true; prim.disabled=true; prim.innerHTML='Saving...';
    try {
      var edSel = document.querySelector('input[name="edition"]:checked');
      var startTrial = edSel ? edSel.value === 'trial' : false;
      var r = await fetch('/setup/apply', { method:'POST', headers:headers(), body: JSON.stringify({ startTrial: startTrial }) });
      var out = await r.json();
      if (r.ok && out.ok){
        if (out.adminToken){
          document.getElementById('tokVal').textContent = out.adminToken;
          go(3);
        } else {
          go(3);
          goDashboard();
        }
      } else { applied=false; prim.disabled=false; prim.innerHTML='Save &amp; start Valvoria &rarr;'; setMsg('msgQuick','err', out.message || ('HTTP '+r.status)); setMsg('msgDb','err', out.message || ('HTTP '+r.status)); }
    } catch(e){ applied=false; prim.disabled=false; prim.innerHTML='Save &amp; start Valvoria &rarr;'; }
  }

  // After apply the service restarts into normal mode. A fresh Quick Start runs initdb + first migrations,
  // which can take far longer than any fixed delay — so poll the real dashboard until it answers (404 in
  // setup mode, connection-refused during the restart gap, 200 once it is up), then navigate. This never
  // redirects into the gap, which used to surface as an error page needing a hard refresh.
  function goDashboard(){
    prim.style.display='none'; if (stepN) stepN.style.display='none';
    var host = document.getElementById('step3');
    if (host) host.innerHTML = '<p class="guide">Valvoria is starting your dashboard… first run can take up to a minute. You’ll be taken there automatically.</p>';
    var tries=0;
    (function poll(){
      tries++;
      fetch('/dashboard', { cache:'no-store' }).then(function(r){ if (r.ok){ location.href='/dashboard'; return; } again(); }).catch(again);
      function again(){ if (tries < 180) setTimeout(poll, 1000); else location.href='/dashboard'; }
    })();
  }

  // Step 3 — copy the admin token
  var btnCopy = document.getElementById('btnCopy');
  if (btnCopy) btnCopy.addEventListener('click', function(){
    var el = document.getElementById('tokVal'), t = el.textContent || '';
    function done(){ btnCopy.textContent='Copied'; setTimeout(function(){ btnCopy.textContent='Copy'; }, 1500); }
    function selectFallback(){ try { var rng=document.createRange(); rng.selectNodeContents(el); var sel=window.getSelection(); sel.removeAllRanges(); sel.addRange(rng); document.execCommand('copy'); sel.removeAllRanges(); done(); } catch(e){} }
    if (navigator.clipboard && navigator.clipboard.writeText) navigator.clipboard.writeText(t).then(done, selectFallback);
    else selectFallback();
  });

  paint();
})();
</script>
</body>
</html>
""";
    }
}
