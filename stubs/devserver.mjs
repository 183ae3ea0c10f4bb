// Stand-in, on this machine, for the servers the program talks to (Node, no packages):
// - the sign-in service: POST /auth/accounts:signInWithPassword and POST /token (users in accounts.json);
// - the development server: POST /api/session, and the work repository /api/work.git over git's smart
//   HTTP, handed to Debian git's `git http-backend`; only a registered developer's bearer token gets in;
// - the Node zip: GET /node.zip (node.zip beside this file);
//   all on http://localhost:8780;
// - the release host: static files from the folder given with --releases, on https://localhost:8781
//   with localhost.crt and localhost.key beside this file (made by the README's commands).
// Tokens are random; an idToken lives until the server stops, a refresh token in the data folder. Usage: node devserver.mjs [--data DIR] [--releases DIR]
import http from 'node:http';
import https from 'node:https';
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import crypto from 'node:crypto';
import { spawn, execFileSync } from 'node:child_process';

const here = path.dirname(new URL(import.meta.url).pathname);
const option = (name, fallback) => { const at = process.argv.indexOf(name); return at > 0 ? path.resolve(process.argv[at + 1]) : fallback; };
const data = option('--data', path.join(os.tmpdir(), 'ax-devserver'));
const releases = option('--releases', path.join(data, 'releases'));
const accounts = JSON.parse(fs.readFileSync(path.join(here, 'accounts.json'), 'utf8'));
// Refresh tokens are kept in the data folder, so a saved sign-in outlives a restart of this server.
const saved = path.join(data, 'refresh-tokens.json');
const refreshTokens = new Map(fs.existsSync(saved) ? Object.entries(JSON.parse(fs.readFileSync(saved, 'utf8'))) : []), idTokens = new Map();

fs.mkdirSync(releases, { recursive: true });
if (!fs.existsSync(path.join(data, 'work.git'))) {
	execFileSync('git', ['init', '--bare', '-q', '-b', 'main', path.join(data, 'work.git')]);
	execFileSync('git', ['-C', path.join(data, 'work.git'), 'config', 'http.receivepack', 'true']);
}

const token = () => crypto.randomBytes(24).toString('hex');
function send(response, status, body, type = 'application/json') {
	response.writeHead(status, { 'Content-Type': type });
	response.end(Buffer.isBuffer(body) ? body : JSON.stringify(body));
}
function body(request) {
	return new Promise((resolve) => { const parts = []; request.on('data', (part) => parts.push(part)); request.on('end', () => resolve(Buffer.concat(parts).toString('utf8'))); });
}
function issue(email) {
	const id = token();
	idTokens.set(id, email);
	return id;
}
/** The signed-in email behind the request's bearer token, or undefined. */
function bearer(request) {
	const match = /^Bearer (.+)$/.exec(request.headers.authorization || '');
	return match ? idTokens.get(match[1]) : undefined;
}

async function signIn(request, response) {
	const { email, password } = JSON.parse(await body(request) || '{}');
	const user = accounts.users.find((item) => item.email === email && item.password === password);
	if (!user) return send(response, 400, { error: { message: 'INVALID_LOGIN_CREDENTIALS' } });
	const refresh = token();
	refreshTokens.set(refresh, user.email);
	fs.writeFileSync(saved, JSON.stringify(Object.fromEntries(refreshTokens)));
	send(response, 200, { idToken: issue(user.email), refreshToken: refresh, email: user.email });
}

async function refresh(request, response) {
	const form = new URLSearchParams(await body(request));
	const email = refreshTokens.get(form.get('refresh_token'));
	if (form.get('grant_type') !== 'refresh_token' || !email) return send(response, 400, { error: { message: 'INVALID_REFRESH_TOKEN' } });
	send(response, 200, { id_token: issue(email), refresh_token: form.get('refresh_token') });
}

/** 401 for an unknown token, 403 for a signed-in user who is not a registered developer. */
function developer(request, response) {
	const email = bearer(request);
	if (!email) { send(response, 401, { error: '로그인이 만료되었습니다. 다시 로그인하세요.' }); return null; }
	if (!accounts.developers.includes(email)) { send(response, 403, { error: '등록된 개발자 계정이 아닙니다(' + email + '). 등록된 두 개발자 계정으로 로그인하세요.' }); return null; }
	return email;
}

/** Hands one request to `git http-backend` (CGI) and relays its answer. */
function backend(request, response, url, email) {
	const env = { ...process.env, GIT_PROJECT_ROOT: data, GIT_HTTP_EXPORT_ALL: '1', PATH_INFO: url.pathname.slice('/api'.length), REQUEST_METHOD: request.method, QUERY_STRING: url.search.slice(1), CONTENT_TYPE: request.headers['content-type'] || '', REMOTE_USER: email, REMOTE_ADDR: request.socket.remoteAddress || '' };
	if (request.headers['content-length']) env.CONTENT_LENGTH = request.headers['content-length'];
	if (request.headers['content-encoding']) env.HTTP_CONTENT_ENCODING = request.headers['content-encoding'];
	if (request.headers['git-protocol']) env.GIT_PROTOCOL = request.headers['git-protocol'];
	const cgi = spawn('git', ['http-backend'], { env, stdio: ['pipe', 'pipe', 'inherit'] });
	request.pipe(cgi.stdin);
	let head = Buffer.alloc(0), started = false;
	cgi.stdout.on('data', (part) => {
		if (started) return response.write(part);
		head = Buffer.concat([head, part]);
		const end = head.indexOf('\r\n\r\n');
		if (end < 0) return;
		started = true;
		let status = 200;
		const headers = {};
		for (const line of head.subarray(0, end).toString('latin1').split('\r\n')) {
			const colon = line.indexOf(':');
			const name = line.slice(0, colon).trim(), value = line.slice(colon + 1).trim();
			if (name.toLowerCase() === 'status') status = parseInt(value, 10); else headers[name] = value;
		}
		response.writeHead(status, headers);
		response.write(head.subarray(end + 4));
	});
	cgi.on('close', () => { if (!started) send(response, 500, { error: 'git http-backend failed' }); else response.end(); });
}

http.createServer(async (request, response) => {
	const url = new URL(request.url, 'http://localhost');
	try {
		if (request.method === 'POST' && url.pathname === '/auth/accounts:signInWithPassword') return await signIn(request, response);
		if (request.method === 'POST' && url.pathname === '/token') return await refresh(request, response);
		if (request.method === 'GET' && url.pathname === '/node.zip') return send(response, 200, fs.readFileSync(path.join(here, 'node.zip')), 'application/zip');
		if (request.method === 'POST' && url.pathname === '/api/session') {
			const email = developer(request, response);
			if (email) send(response, 200, { member: { email } });
			return;
		}
		if (url.pathname.startsWith('/api/work.git/')) {
			const email = developer(request, response);
			if (email) backend(request, response, url, email);
			return;
		}
		send(response, 404, { error: 'not found' });
	} catch (error) { send(response, 500, { error: String(error) }); }
}).listen(8780, 'localhost', () => console.log('devserver: http://localhost:8780 · data ' + data));

const key = path.join(here, 'localhost.key'), certificate = path.join(here, 'localhost.crt');
if (fs.existsSync(key) && fs.existsSync(certificate)) {
	https.createServer({ key: fs.readFileSync(key), cert: fs.readFileSync(certificate) }, (request, response) => {
		const file = path.join(releases, path.normalize(decodeURIComponent(new URL(request.url, 'https://localhost').pathname)).replace(/^([/\\])+/, ''));
		if (!file.startsWith(releases) || !fs.existsSync(file) || !fs.statSync(file).isFile()) return send(response, 404, { error: 'not found' });
		send(response, 200, fs.readFileSync(file), file.endsWith('.json') ? 'application/json' : 'application/octet-stream');
	}).listen(8781, 'localhost', () => console.log('devserver: https://localhost:8781 · releases ' + releases));
} else console.log('devserver: no localhost.crt/localhost.key, so no release host');
