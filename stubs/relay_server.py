#!/usr/bin/env python3
"""Stand-in for CybeRio's relay server, which can't be had here: a small working replacement with
its state in memory. It registers devices, hands a viewer's connect request to the host's
host_wait long poll, waits for host_answer, and relays the session traffic between the two sides.

    python3 stubs/relay_server.py [--port 8787] [--bind 127.0.0.1]

The app's ServerUrl (Settings, or config.json) is then http://127.0.0.1:8787/api.php
"""
import argparse, json, secrets, struct, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

LOCK_AFTER, LOCK_SECS = 5, 600      # wrong passwords in a row, then locked for 10 minutes
ONLINE_SECS = 10                    # a host that polled this recently counts as online
WAIT_SECS, ANSWER_SECS = 25, 35     # host_wait long poll; how long connect waits for the answer
IDLE_SECS = 20                      # a side that has not posted for this long ends the session

cv = threading.Condition()
devices, sessions, tokens = {}, {}, {}


class Fail(Exception):
    def __init__(self, status, err, reason=None):
        super().__init__(err)
        self.status, self.body = status, {'ok': False, 'err': err, **({'reason': reason} if reason else {})}


def device(req):
    did, _, secret = req.headers.get('X-Auth', '').partition(':')
    d = devices.get(int(did)) if did.isdigit() else None
    if not d or not secrets.compare_digest(d['secret'], secret):
        raise Fail(401, 'auth')
    d['seen'] = time.time()
    return d


def close(s, reason):
    if not s['closed']:
        s['closed'] = reason
        d = devices[s['host']]
        if d['sid'] == s['sid']:
            d['sid'] = None
        cv.notify_all()


def live(s):
    """Ends the session when a side has gone quiet; True while it runs."""
    now = time.time()
    if not s['closed'] and s['seen'] and min(s['seen'].values()) < now - IDLE_SECS:
        close(s, 'timeout')
    return not s['closed']


def ping(req, body):
    return {}


def register(req, body):
    did = secrets.randbelow(900_000_000) + 100_000_000
    while did in devices:
        did = secrets.randbelow(900_000_000) + 100_000_000
    devices[did] = dict(id=did, secret=secrets.token_hex(16), name=body.get('name', ''), pw=None,
                        confirm=True, seen=0, polling=0, queue=[], fails=0, locked=0, sid=None)
    return {'id': did, 'secret': devices[did]['secret']}


def host_hello(req, body):
    d = device(req)
    d.update(pw=body.get('pass'), confirm=bool(body.get('confirm', True)), name=body.get('name', d['name']))
    return {}


def host_wait(req, body):
    d = device(req)
    end = time.time() + WAIT_SECS
    d['polling'] += 1
    try:
        while not d['queue'] and time.time() < end:
            cv.wait(end - time.time())
    finally:
        d['polling'] -= 1
        d['seen'] = time.time()
    if not d['queue']:
        return {}
    s = sessions[d['queue'].pop(0)]
    return {'req': {'sid': s['sid'], 'viewer': s['viewer']}}


def host_answer(req, body):
    d = device(req)
    s = sessions.get(body.get('sid'))
    if not s or s['host'] != d['id'] or s['answer'] is not None or s['closed']:
        raise Fail(404, 'notfound')
    s['answer'] = bool(body.get('accept'))
    cv.notify_all()
    if not s['answer']:
        return {}
    d['sid'] = s['sid']
    s['seen'] = {'h': time.time(), 'v': time.time()}
    return {'htok': s['htok']}


def connect(req, body):
    d = devices.get(body.get('id'))
    now = time.time()
    if not d:
        raise Fail(404, 'notfound')
    if d['locked'] > now:
        raise Fail(429, 'locked')
    if not d['polling'] and d['seen'] < now - ONLINE_SECS:
        raise Fail(409, 'offline')
    if d['sid'] and live(sessions[d['sid']]):
        raise Fail(409, 'busy')
    if not d['pw'] or not secrets.compare_digest(d['pw'], str(body.get('pass', ''))):
        d['fails'] += 1
        if d['fails'] >= LOCK_AFTER:
            d['fails'], d['locked'] = 0, now + LOCK_SECS
            raise Fail(429, 'locked')
        raise Fail(403, 'password')
    d['fails'] = 0
    sid = secrets.token_hex(8)
    s = sessions[sid] = dict(sid=sid, host=d['id'], viewer=str(body.get('name', '')), htok=secrets.token_hex(16),
                             vtok=secrets.token_hex(16), answer=None, closed=None, seen={},
                             inbox={'h': [], 'v': []}, frames=[])
    tokens[s['htok']], tokens[s['vtok']] = (sid, 'h'), (sid, 'v')
    d['queue'].append(sid)
    cv.notify_all()
    end = now + ANSWER_SECS
    while s['answer'] is None and time.time() < end:
        cv.wait(end - time.time())
    if s['answer'] is None:
        if sid in d['queue']:
            d['queue'].remove(sid)
        s['answer'] = False
        raise Fail(504, 'timeout')
    if not s['answer']:
        raise Fail(403, 'rejected', 'rejected')
    return {'sid': sid, 'vtok': s['vtok'], 'name': d['name']}


def session(req):
    sid, side = tokens.get(req.headers.get('X-Auth', ''), (None, None))
    if not sid or req.qs.get('sid', [sid])[0] != sid:
        raise Fail(401, 'auth')
    s = sessions[sid]
    if not live(s):
        raise Fail(410, 'closed', s['closed'])
    s['seen'][side] = time.time()
    return s, side


def sess(req, body):
    """Body and reply: 4-byte LE JSON length, JSON, frame bytes. The host's frames queue for the viewer."""
    s, side = session(req)
    n = struct.unpack_from('<i', body)[0]
    j = json.loads(body[4:4 + n])
    peer = 'v' if side == 'h' else 'h'
    s['inbox'][peer].extend(j.get('m') or [])
    if side == 'h' and j.get('f'):
        s['frames'].append((j['f'], body[4 + n:]))
    out, frame = {'ok': True, 'm': s['inbox'][side]}, b''
    s['inbox'][side] = []
    if side == 'v' and s['frames']:
        out['f'], frame = s['frames'].pop(0)
    out['q'] = len(s['frames'])
    return out, frame


def sess_end(req, body):
    s, side = session(req)
    close(s, 'host' if side == 'h' else 'viewer')
    return {}


ACTIONS = {f.__name__: f for f in (ping, register, host_hello, host_wait, host_answer, connect, sess_end)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def handle_one(self):
        self.qs = parse_qs(urlparse(self.path).query)
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        a = self.qs.get('a', [''])[0]
        status, ctype, data = 200, 'application/json', None
        try:
            with cv:
                if a == 'sess':
                    out, frame = sess(self, raw)
                    j = json.dumps(out).encode()
                    ctype, data = 'application/octet-stream', struct.pack('<i', len(j)) + j + frame
                elif a in ACTIONS:
                    body = json.loads(raw) if raw else {}
                    data = json.dumps({'ok': True, **ACTIONS[a](self, body)}).encode()
                else:
                    raise Fail(400, 'badaction')
        except Fail as f:
            status, data = f.status, json.dumps(f.body).encode()
        except (ValueError, KeyError, TypeError, AttributeError, struct.error):
            status, data = 400, json.dumps({'ok': False, 'err': 'badrequest'}).encode()
        self.send_response(status)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = handle_one

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument('--port', type=int, default=8787)
    ap.add_argument('--bind', default='127.0.0.1')
    opt = ap.parse_args()
    srv = ThreadingHTTPServer((opt.bind, opt.port), Handler)
    srv.daemon_threads = True
    print(f'relay stand-in on http://{opt.bind}:{opt.port}/api.php', flush=True)
    srv.serve_forever()
