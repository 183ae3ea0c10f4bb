// 작업 폴더 동작 — DeveloperWindow.Action이 Node로 돌립니다.
// 표준 입력: 요청 JSON 하나 {config, action, root, token, email, tool, summary, next, validation, file, text}
// 표준 출력: JSON 줄 — 하는 동안 {"progress":{"percent","message"}}, 마지막에 {"ok":true,"result"} 또는 {"ok":false,"error"}
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import path from 'node:path';

const EMPTY_TREE = '4b825dc642cb6eb9a060e54bf8d69288fbee4904';
const SERVER = 'refs/remotes/dev/main';
const say = (line) => process.stdout.write(JSON.stringify(line) + '\n');
const progress = (percent, message) => say({ progress: { percent, message } });
let request;

/** git을 돌립니다. onProgress가 있으면 표준 오류의 퍼센트를 넘깁니다. */
function git(args, { input, onProgress, allowFail = false } = {}) {
	const auth = 'Authorization: Bearer ' + (request.token || '');
	const who = request.email || 'developer';
	return new Promise((resolve, reject) => {
		const child = spawn('git', ['-c', 'http.extraHeader=' + auth, '-c', 'user.name=' + who, '-c', 'user.email=' + who, '-c', 'core.quotepath=false', ...args],
			{ cwd: request.root, env: { ...process.env, GIT_TERMINAL_PROMPT: '0', LC_ALL: 'C' }, stdio: [input === undefined ? 'ignore' : 'pipe', 'pipe', 'pipe'] });
		let out = '', err = '';
		child.stdout.on('data', (part) => { out += part; });
		child.stderr.on('data', (part) => {
			err += part;
			if (!onProgress) return;
			const match = /(\d+)%[^\r\n]*[\r\n]*$/.exec(String(part));
			if (match) onProgress(Number(match[1]));
		});
		child.on('error', reject);
		child.on('close', (code) => {
			if (code !== 0 && !allowFail) reject(new Error(gitFailure(err)));
			else resolve({ code, out, err });
		});
		if (input !== undefined) child.stdin.end(input);
	});
}
function gitFailure(err) {
	const last = err.trim().split(/[\r\n]+/).filter((line) => /fatal|error/i.test(line)).pop() || err.trim().split(/[\r\n]+/).pop() || '';
	if (/Could not resolve host|Failed to connect|Couldn't connect|returned error: 5\d\d/i.test(last)) return '개발서버에 연결하지 못했습니다. 잠시 뒤 다시 하세요. (' + last + ')';
	if (/returned error: 40[13]/.test(last)) return '개발서버가 이 로그인을 받지 않았습니다. 다시 로그인한 뒤 하세요. (' + last + ')';
	return 'git 작업이 실패했습니다: ' + last;
}
const has = async (ref) => (await git(['rev-parse', '--verify', '-q', ref + '^{commit}'], { allowFail: true })).code === 0;
const count = async (...range) => Number((await git(['rev-list', '--count', ...range])).out.trim());
const lines = (text) => text.split('\0').filter((item) => item.length > 0);
const two = (value) => String(value).padStart(2, '0');
const at = (date) => two(date.getMonth() + 1) + '-' + two(date.getDate()) + ' ' + two(date.getHours()) + ':' + two(date.getMinutes());
const saved = (name) => { try { return at(fs.statSync(path.join(request.root, name)).mtime); } catch { return ''; } };
const kind = (letter) => (letter === 'A' ? 'added' : letter === 'D' ? 'deleted' : 'modified');

/** 작업 폴더를 git 작업 트리로 만들고 원격 dev를 개발서버로 맞춥니다. */
async function prepare() {
	fs.mkdirSync(request.root, { recursive: true });
	if (!fs.existsSync(path.join(request.root, '.git'))) await git(['init', '-q', '-b', 'main']);
	const remote = request.config.api + '/work.git';
	if ((await git(['remote', 'get-url', 'dev'], { allowFail: true })).code !== 0) await git(['remote', 'add', 'dev', remote]);
	else await git(['remote', 'set-url', 'dev', remote]);
}
async function fetch(shown) {
	if (shown) progress(-1, '개발서버 확인 중');
	await git(['fetch', '--progress', 'dev'], { onProgress: shown ? (percent) => progress(percent, '개발서버에서 받는 중') : undefined });
}
/** 커밋하지 않은 파일 수(새 파일 포함) */
async function uncommitted() {
	const entries = lines((await git(['status', '--porcelain', '-z', '--untracked-files=all'])).out);
	// A rename or copy entry is followed by its old name, which is not a file of its own.
	let files = 0;
	for (let index = 0; index < entries.length; index++, files++) if (/^[RC]/.test(entries[index])) index++;
	return files;
}
async function refuseUncommitted(what) {
	const dirty = await uncommitted();
	if (dirty > 0) throw new Error('커밋하지 않은 파일이 ' + dirty + '개 있어 ' + what + ' 않았습니다. 먼저 커밋한 뒤 다시 하세요.');
}
/** git의 --name-status -z 출력을 [{name, kind, at}]로 — at은 when(name)입니다. */
async function named(args, when) {
	const pairs = lines((await git(args)).out), files = [];
	for (let index = 0; index + 1 < pairs.length; index += 2) files.push({ name: pairs[index + 1], kind: kind(pairs[index][0]), at: when(pairs[index + 1]) });
	return files;
}
/** 내 커밋 중 서버에 없는 수 */
const ahead = (server) => count('HEAD', ...(server ? ['^' + SERVER] : []));
/** 서버에서 아직 받지 않은 커밋 수 */
const behind = async (head, server) => (server ? await count(SERVER, ...(head ? ['^HEAD'] : [])) : 0);
/** 내 작업과 서버가 갈라진 커밋 — 없으면(받은 적이 없거나 서버가 비었으면) 빈 트리 */
const mergeBase = async () => (await git(['merge-base', 'HEAD', SERVER], { allowFail: true })).out.trim() || EMPTY_TREE;
/** base와 작업 트리가 다른 파일들 — 커밋한 것과 안 한 것 모두 */
async function changedFiles(base) {
	const files = await named(['diff', '--name-status', '--no-renames', '-z', base], saved);
	for (const name of lines((await git(['ls-files', '--others', '--exclude-standard', '-z'])).out)) files.push({ name, kind: 'added', at: saved(name) });
	return files;
}
/** 서버의 받지 않은 커밋들, 최신 먼저 */
async function incoming(head, server) {
	if (!server) return { count: 0, at: '', email: '', changes: [] };
	const log = (await git(['log', '--format=%H%x1f%ae%x1f%ct%x1f%(trailers:key=Validation,valueonly,separator=%x2C )%x1e', SERVER, ...(head ? ['^HEAD'] : [])])).out;
	const changes = [];
	for (const record of log.split('\x1e').map((item) => item.trim()).filter(Boolean)) {
		const [sha, email, time, validation] = record.split('\x1f');
		const when = at(new Date(Number(time) * 1000));
		const files = await named(['diff-tree', '-r', '-z', '--no-commit-id', '--no-renames', '--name-status', '--root', sha], () => when);
		changes.push({ email, at: when, fileCount: files.length, files, validation: (validation || '').trim() });
	}
	return { count: changes.length, at: changes.length ? changes[0].at : '', email: changes.length ? changes[0].email : '', changes };
}
async function describe(ref, who) {
	const [sha, time, email, subject] = (await git(['log', '-1', '--format=%h%x1f%ct%x1f%ae%x1f%s', ref])).out.trim().split('\x1f');
	return sha + ' · ' + at(new Date(Number(time) * 1000)) + ' · ' + (who ? email : subject);
}

const actions = {
	async status() {
		await prepare();
		await fetch(false);
		const head = await has('HEAD'), server = await has(SERVER);
		const files = await changedFiles(await mergeBase());
		const result = {
			local: '내 폴더 · ' + (head ? await describe('HEAD', false) : '아직 받은 작업이 없습니다'),
			server: '개발서버 · ' + (server ? await describe(SERVER, true) : '아직 올라온 작업이 없습니다'),
			changed: files.length, files, incoming: await incoming(head, server),
		};
		if (head) result.pending = { commits: await ahead(server), files: await uncommitted() };
		result.message = '상태를 읽었습니다.';
		return result;
	},
	async sync() {
		await prepare();
		await refuseUncommitted('받지');
		await fetch(true);
		const head = await has('HEAD'), commits = await behind(head, await has(SERVER));
		if (commits === 0) return { message: '받을 작업이 없습니다. 이미 최신입니다.' };
		const files = lines((await git(['diff', '--name-only', '-z', await mergeBase(), SERVER])).out).length;
		progress(-1, '받은 작업을 합치는 중');
		const merged = await git(['merge', '--no-edit', '--allow-unrelated-histories', SERVER], { allowFail: true });
		if (merged.code !== 0) {
			await git(['merge', '--abort'], { allowFail: true });
			throw new Error('서버의 작업과 내 커밋이 같은 곳을 고쳐 합치지 못했습니다. 파일은 받기 전 그대로입니다. 겹치는 곳을 서로 맞춘 뒤 다시 받으세요.');
		}
		return { message: '최신 작업 ' + commits + '건 · 파일 ' + files + '개를 받았습니다.', commits, files };
	},
	async finish() {
		await prepare();
		await refuseUncommitted('올리지');
		await fetch(true);
		const head = await has('HEAD'), server = await has(SERVER);
		const waiting = await behind(head, server);
		if (waiting > 0) throw new Error('개발서버에 받을 작업 ' + waiting + '건이 있어 올리지 않았습니다. 먼저 [최신 작업 받기] 로 받은 뒤 올리세요.');
		const commits = head ? await ahead(server) : 0;
		if (commits === 0) return { message: '올릴 커밋이 없습니다. 서버와 같습니다.', commits, files: 0 };
		const files = lines((await git(server ? ['diff', '--name-only', '-z', SERVER, 'HEAD'] : ['ls-tree', '-r', '--name-only', '-z', 'HEAD'])).out).length;
		await git(['push', '--progress', 'dev', 'HEAD:refs/heads/main'], { onProgress: (percent) => progress(percent, '개발서버에 올리는 중') });
		return { message: '커밋 ' + commits + '개 · 파일 ' + files + '개를 개발서버에 올렸습니다.', commits, files };
	},
	async start() {
		if (!request.tool) throw new Error('실행할 도구를 고르세요.');
		const main = path.join(request.root, request.tool, 'main.mjs');
		if (!fs.existsSync(main)) throw new Error(request.tool + '/main.mjs 가 작업 폴더에 없습니다. [최신 작업 받기] 로 받았는지 확인하세요.');
		// Detached and without our stdio, so the tool outlives this script and the window's read of our output ends.
		spawn(process.execPath, [main], { cwd: path.dirname(main), detached: true, stdio: 'ignore' }).unref();
		return { message: request.tool + ' 개발자 버전을 시작했습니다.' };
	},
	async write() {
		const file = path.join(request.root, request.file);
		fs.mkdirSync(path.dirname(file), { recursive: true });
		fs.writeFileSync(file, request.text || '');
		return { message: request.file + ' 을 저장했습니다.' };
	},
	async commit() {
		if (!request.summary) throw new Error('커밋 요약을 적어 주세요.');
		await prepare();
		await git(['add', '-A']);
		if ((await git(['diff', '--cached', '--quiet'], { allowFail: true })).code === 0) throw new Error('커밋할 바뀐 파일이 없습니다.');
		const trailers = [['Next', request.next], ['Validation', request.validation]].filter(([, value]) => value).map(([key, value]) => key + ': ' + value);
		await git(['commit', '-q', '-F', '-'], { input: request.summary + (trailers.length ? '\n\n' + trailers.join('\n') : '') + '\n' });
		return { message: '커밋했습니다: ' + request.summary };
	},
};

try {
	let text = '';
	for await (const part of process.stdin) text += part;
	request = JSON.parse(text);
	const action = actions[request.action];
	if (!action) throw new Error('지원하지 않는 작업입니다: ' + request.action);
	say({ ok: true, result: await action() });
} catch (error) {
	say({ ok: false, error: error.message });
}
