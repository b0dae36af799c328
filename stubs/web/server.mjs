// Stand-in for the PDCN web part's server, written from what the desktop window asks of it: it serves the
// page and the one API action the page calls, with the groups kept in <home>/groups.json.
import { createServer } from 'node:http';
import { readFile } from 'node:fs/promises';
import { join } from 'node:path';

const options = {};
for (let i = 2; i < process.argv.length; i += 2) options[process.argv[i].replace(/^--/, '')] = process.argv[i + 1];
const page = new URL('./index.html', import.meta.url);

async function groups() {
  // No groups.json yet means no groups.
  try { return JSON.parse(await readFile(join(options.home, 'groups.json'), 'utf8')); } catch (error) { if (error.code === 'ENOENT') return []; throw error; }
}

const server = createServer(async (request, response) => {
  const send = (status, type, body) => { response.writeHead(status, { 'Content-Type': type }); response.end(body); };
  try {
    if (request.method === 'GET' && request.url === '/') return send(200, 'text/html; charset=utf-8', await readFile(page));
    if (request.method !== 'POST' || request.url !== '/api') return send(404, 'text/plain', 'Not found');
    let body = '';
    for await (const chunk of request) body += chunk;
    const { action } = JSON.parse(body);
    if (action === 'groups') return send(200, 'application/json', JSON.stringify({ groups: await groups() }));
    send(400, 'application/json', JSON.stringify({ error: 'Unknown action' }));
  } catch (error) {
    send(500, 'application/json', JSON.stringify({ error: error.message }));
  }
});
// The desktop window reads the address from this line.
server.listen(Number(options.port), '127.0.0.1', () => console.log(`PDCN Web http://127.0.0.1:${server.address().port}`));
