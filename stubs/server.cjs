// A small replacement for the product's local service, which can't be had here. launch.cjs starts
// it. It serves what the desktop launcher calls: plain pages, one PDF editor session kept in memory,
// result files from data/output and /shutdown. The web UI's tools that write results are not part
// of it: a user of it puts files into data/output.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const data = path.join(__dirname, 'data');
const token = process.env.SESSION_TOKEN;
const results = ['/download', '/pdf-edit/part', '/pdf-edit/merge', '/pdf-edit/split', '/pdf-edit/save', '/pdf-edit/security-download', '/password-history/export'];
// The one editor session: {id, name, size, doc, revision, saved, busy, copies}.
let editor = null;

// A session is dirty while its newest revision has not been acknowledged as saved.
function dirty(session) {
  return !!session && session.revision !== session.saved;
}

function send(res, status, body, headers) {
  res.writeHead(status, Object.assign({ 'Content-Type': 'application/json; charset=utf-8' }, headers));
  res.end(typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body));
}

function page(res, title, text) {
  send(res, 200, `<!doctype html><html><head><meta charset="utf-8"><title>${title}</title></head><body><h1>${title}</h1><p>${text}</p></body></html>`, { 'Content-Type': 'text/html; charset=utf-8' });
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', chunk => chunks.push(chunk));
    req.on('end', () => resolve(Buffer.concat(chunks)));
    req.on('error', reject);
  });
}

function readJson(buffer) {
  try { return JSON.parse(buffer.toString('utf8')); } catch { return {}; }
}

function escapeHtml(text) {
  return text.replace(/[&<>"]/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' })[c]);
}

async function handle(req, res) {
  const url = new URL(req.url, 'http://127.0.0.1');
  const route = req.method + ' ' + url.pathname;
  const id = url.searchParams.get('id');
  // Pages and result files are what a browser loads, and a browser sends no token.
  if (route === 'GET /') return page(res, '主页', '本地服务已启动。');
  if (route === 'GET /batch-workbench') return page(res, '批量处理工作台', '批量处理工作台。');
  if (route === 'GET /pdf-editor') {
    if (!editor || editor.id !== id) return page(res, 'PDF编辑', '编辑会话不存在。');
    return page(res, escapeHtml(editor.name) + ' · PDF编辑', '正在编辑：' + escapeHtml(editor.name));
  }
  if (req.method === 'GET' && results.includes(url.pathname)) {
    const name = (url.searchParams.get('file') || '').split(/[\\/]/).pop();
    const file = path.join(data, 'output', name);
    if (!name || !fs.existsSync(file) || !fs.statSync(file).isFile()) return send(res, 404, { error: '文件不存在。' });
    return send(res, 200, fs.readFileSync(file), { 'Content-Type': 'application/octet-stream', 'Content-Disposition': "attachment; filename*=UTF-8''" + encodeURIComponent(name) });
  }
  if (req.headers['x-token'] !== token) return send(res, 403, { error: '令牌无效。' });
  if (route === 'POST /shutdown') {
    send(res, 200, {});
    return server.close(() => process.exit(0));
  }
  if (route === 'GET /editor/status') return send(res, 200, { id: editor ? editor.id : null, busy: !!editor && editor.busy > 0, dirty: dirty(editor) });
  if (route === 'POST /editor/open') {
    const body = await readBody(req);
    if (editor) return send(res, 409, { error: '已有一个编辑会话，请先关闭。' });
    if (body.slice(0, 5).toString('latin1') !== '%PDF-') return send(res, 400, { error: '文件不是有效的PDF。' });
    editor = { id: crypto.randomBytes(8).toString('hex'), name: url.searchParams.get('name') || '文档.pdf', size: body.length, doc: body, revision: 0, saved: 0, busy: 0, copies: {} };
    return send(res, 200, { id: editor.id });
  }
  if (!editor || editor.id !== id) return send(res, 404, { error: '编辑会话不存在。' });
  const session = editor;
  if (route === 'GET /editor/state') return send(res, 200, { name: session.name, dirty: dirty(session) });
  if (route === 'POST /editor/update') {
    session.busy++;
    try {
      session.doc = await readBody(req);
      session.revision++;
    } finally { session.busy--; }
    return send(res, 200, { revision: session.revision });
  }
  if (route === 'POST /editor/save') {
    session.copies[session.revision] = session.doc;
    const name = path.parse(session.name).name + '（已编辑）.pdf';
    return send(res, 200, { url: '/editor/download?id=' + session.id + '&revision=' + session.revision, name: name, revision: session.revision, large: session.doc.length > 2 * session.size });
  }
  if (route === 'GET /editor/download') {
    const copy = session.copies[url.searchParams.get('revision')];
    if (!copy) return send(res, 404, { error: '该版本不存在。' });
    return send(res, 200, copy, { 'Content-Type': 'application/pdf' });
  }
  if (route === 'POST /editor/ack') {
    const revision = readJson(await readBody(req)).revision;
    if (typeof revision === 'number') session.saved = revision;
    return send(res, 200, { dirty: dirty(session) });
  }
  if (route === 'POST /editor/close') {
    await readBody(req);
    editor = null;
    return send(res, 200, {});
  }
  send(res, 404, { error: '不支持的请求。' });
}

const server = http.createServer((req, res) => {
  handle(req, res).catch(error => { console.error(error); if (!res.headersSent) send(res, 500, { error: '服务内部错误。' }); });
});
// The service takes a free port of 127.0.0.1, then writes the token and the port in one step.
server.listen(0, '127.0.0.1', () => {
  const file = path.join(data, 'session.json');
  fs.writeFileSync(file + '.tmp', JSON.stringify({ token: token, port: server.address().port }));
  fs.renameSync(file + '.tmp', file);
  console.log('listening on 127.0.0.1:' + server.address().port);
});
