// Stand-in for the 2do app server: only what the tray calls. It answers /api/health with the instance of its
// data folder and / with a small page, and ends on a line "quit" or at the end of its standard input.
import { createServer } from 'node:http';
import { createHash } from 'node:crypto';
import { createInterface } from 'node:readline';

const dataDir = process.env.TWODO_DATA_DIR ?? '';
const instance = createHash('sha256').update(dataDir.toLowerCase(), 'utf8').digest('hex');
const escape = text => text.replace(/[&<>]/g, c => `&#${c.charCodeAt(0)};`);

const server = createServer((request, response) => {
  if (request.method === 'GET' && request.url === '/api/health') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    response.end(JSON.stringify({ ok: true, instance }));
  } else if (request.method === 'GET' && request.url === '/') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end(`<!doctype html><title>2do</title><h1>2do</h1><p>Data folder: ${escape(dataDir)}</p>`);
  } else {
    response.writeHead(404);
    response.end();
  }
});
server.listen(Number(process.env.TWODO_PORT ?? 4312), '127.0.0.1');

const stop = () => { server.close(); process.exit(0); };
const input = createInterface({ input: process.stdin });
input.on('line', line => { if (line.trim() === 'quit') stop(); });
input.on('close', stop);
