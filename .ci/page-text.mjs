// Prints the text of a page after its interactive (server-rendered) content has come in: opens the URL in headless
// Chromium through the DevTools protocol and reads document.body.innerText once `selector` is present.
// Usage: node --experimental-websocket .ci/page-text.mjs URL SELECTOR
import { spawn } from 'node:child_process';
import { mkdtempSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';

const [url, selector] = process.argv.slice(2);
const port = 9333;
const chrome = spawn('chromium', ['--headless', '--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
  '--disable-background-networking', '--disable-component-update', '--disable-sync',
  `--user-data-dir=${mkdtempSync(join(tmpdir(), 'chr-'))}`, `--remote-debugging-port=${port}`, 'about:blank'],
  { stdio: 'ignore' });
const sleep = ms => new Promise(r => setTimeout(r, ms));
const done = code => { chrome.kill(); process.exit(code); };

let target;
for (let i = 0; i < 50 && !target; i++) {
  try { target = (await (await fetch(`http://127.0.0.1:${port}/json/list`)).json()).find(t => t.type === 'page'); }
  catch { await sleep(200); }
}
if (!target) { console.error('chromium did not start'); done(1); }

const ws = new WebSocket(target.webSocketDebuggerUrl);
await new Promise(r => ws.addEventListener('open', r));
let id = 0;
const pending = new Map();
ws.addEventListener('message', e => { const m = JSON.parse(e.data); pending.get(m.id)?.(m); });
const send = (method, params = {}) => new Promise(r => { pending.set(++id, r); ws.send(JSON.stringify({ id, method, params })); });
const evaluate = async expr => (await send('Runtime.evaluate', { expression: expr, returnByValue: true })).result?.result?.value;

await send('Page.navigate', { url });
for (let i = 0; i < 60; i++) {
  if (await evaluate(`!!document.querySelector(${JSON.stringify(selector)})`)) {
    console.log(await evaluate('location.href'));
    console.log(await evaluate('document.body.innerText'));
    done(0);
  }
  await sleep(500);
}
console.error(`no ${selector} on ${url} after 30 s`);
console.error(await evaluate('document.body.innerText'));
done(1);
