// Stand-in for the workbench's local service (the real one drives browser profiles and is not
// rebuilt here): the routes the launcher calls, the page it opens, the token it reads, and the
// parent pid it hands over. Node's own http module only.
const http = require('http');
const fs = require('fs');
const crypto = require('crypto');

const token = crypto.randomBytes(16).toString('hex');
fs.mkdirSync('data', { recursive: true });
fs.writeFileSync('data/service.token', token);
let sync = false;

const page = `<!doctype html><meta charset="utf-8"><title>影匣</title>
<body style="margin:0;background:#0f1115;color:#e6ecf5;font-family:sans-serif">
<div style="height:58px;display:flex;align-items:center;padding-left:16px;background:#161a21">影匣
<span style="margin-left:auto;width:132px;display:flex">
<button onclick="send('win-min')">—</button><button onclick="send('win-max')">□</button><button onclick="send('win-close')">×</button>
</span></div>
<script>function send(m) { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(m); }</script>`;

const routes = {
  '/api/sync/toggle': () => { sync = !sync; return [200, { message: sync ? '同步已开启' : '同步已关闭' }]; },
  '/api/windows/tile': () => [409, { error: '没有正在运行的环境' }],
  '/api/translate/active': body => {
    const pid = JSON.parse(body || '{}').pid;
    if (!pid) return [404, { error: '没有前台窗口' }];
    return [404, { error: '窗口（pid ' + pid + '）不属于任何正在运行的环境' }];
  },
};

http.createServer((req, res) => {
  let body = '';
  req.on('data', c => body += c);
  req.on('end', () => {
    let status = 200, answer = null;
    const path = req.url.split('?')[0];
    if (req.method === 'GET' && path === '/api/status') answer = { message: 'ok' };
    else if (req.method === 'POST' && path.startsWith('/api/')) {
      if (req.headers['x-token'] !== token) [status, answer] = [401, { error: '令牌无效' }];
      else if (!routes[path]) [status, answer] = [404, { error: '没有这个接口' }];
      else try { [status, answer] = routes[path](body); } catch (e) { [status, answer] = [400, { error: '请求不是 JSON' }]; }
    } else if (req.method !== 'GET' || path !== '/') [status, answer] = [404, { error: '没有这个页面' }];
    console.log(req.method + ' ' + path + ' ' + status);
    res.writeHead(status, { 'Content-Type': (answer ? 'application/json' : 'text/html') + '; charset=utf-8' });
    res.end(answer ? JSON.stringify(answer) : page);
  });
}).listen(50325, '127.0.0.1', () => console.log('服务已启动 pid ' + process.pid));

const parent = Number(process.env.PB_PARENT_PID);
if (parent) setInterval(() => { try { process.kill(parent, 0); } catch (e) { process.exit(0); } }, 1000);
