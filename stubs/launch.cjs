// A replacement for the product's launch.cjs, which the desktop launcher runs before it opens its
// windows. It keeps a running service when data/session.json names one that answers with its
// token; otherwise it starts server.cjs detached, logging to data/server.log, and exits 0 once the
// service has written a new token and its port to data/session.json, or 1 when it doesn't come up.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { spawn } = require('child_process');

const data = path.join(__dirname, 'data');
const sessionFile = path.join(data, 'session.json');

function readSession() {
  try { return JSON.parse(fs.readFileSync(sessionFile, 'utf8')); } catch { return null; }
}

function answers(session) {
  return new Promise(resolve => {
    if (!session) return resolve(false);
    const req = http.get({ host: '127.0.0.1', port: session.port, path: '/editor/status', headers: { 'X-Token': session.token }, timeout: 2000 }, res => {
      res.resume();
      resolve(res.statusCode === 200);
    });
    req.on('error', () => resolve(false));
    req.on('timeout', () => req.destroy());
  });
}

async function main() {
  fs.mkdirSync(data, { recursive: true });
  if (await answers(readSession())) return 0;
  const token = crypto.randomBytes(24).toString('hex');
  const log = fs.openSync(path.join(data, 'server.log'), 'a');
  const child = spawn(process.execPath, [path.join(__dirname, 'server.cjs')], { detached: true, stdio: ['ignore', log, log], env: Object.assign({}, process.env, { SESSION_TOKEN: token }) });
  let exited = false;
  child.on('exit', () => { exited = true; });
  child.unref();
  for (const end = Date.now() + 30000; Date.now() < end && !exited;) {
    const session = readSession();
    if (session && session.token === token && await answers(session)) return 0;
    await new Promise(resolve => setTimeout(resolve, 100));
  }
  return 1;
}

main().then(code => process.exit(code));
