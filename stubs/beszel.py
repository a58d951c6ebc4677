# Stands in for the Beszel hub's REST API (PocketBase) on HTTPS, the two calls InfraPilot's Beszel.Fetch makes:
#   POST /api/collections/users/auth-with-password {"identity": e-mail, "password"} -> {"token", "record"} (400 when wrong)
#   GET  /api/collections/systems/records?page=&perPage= with "Authorization: <token>" -> PocketBase's list of the systems
#        whose "users" hold the token's user (an unknown token sees none, as PocketBase's list rule gives)
# Data file: {"users": [{"id", "email", "password"}], "tokens": {token: user id}, "systems": [{"id", "name", "host",
# "status" up|down|paused|pending, "users", "info": {"cpu", "mp" memory %, "dp" disk %, "u" uptime s, "b" network MB/s}}]}.
import math, secrets
from jsonserver import serve

def info(cpu, mp, dp, u, b): return {'cpu': cpu, 'mp': mp, 'dp': dp, 'u': u, 'b': b}
EXAMPLE = {
    'users': [{'id': 'admin0000000001', 'email': 'admin@firma.test', 'password': 'Beszel-Haslo-1'}],
    'tokens': {},
    'systems': [
        {'id': 'srvapp000000001', 'name': 'srv-app', 'host': '10.0.0.10', 'status': 'up', 'users': ['admin0000000001'],
         'info': info(12.5, 43.2, 61.7, 266460, 1.25)},
        {'id': 'srvdb0000000002', 'name': 'srv-db', 'host': '10.0.0.11', 'status': 'down', 'users': ['admin0000000001'],
         'info': info(3.1, 70.4, 80.2, 86400, 0.02)},
        {'id': 'nas000000000003', 'name': 'nas-biuro', 'host': '10.0.0.20', 'status': 'paused', 'users': ['admin0000000001'],
         'info': info(1.0, 20.0, 90.5, 3600, 0.0)},
        {'id': 'backup000000004', 'name': 'backup', 'host': '10.0.0.30', 'status': 'pending', 'users': ['admin0000000001'],
         'info': {}},
    ],
}

def answer(method, path, query, headers, body, data):
    if method == 'POST' and path == '/api/collections/users/auth-with-password':
        user = next((u for u in data['users'] if body and u['email'] == body.get('identity') and u['password'] == body.get('password')), None)
        if user is None: return 400, {'code': 400, 'message': 'Failed to authenticate.', 'data': {}}
        token = secrets.token_urlsafe(32)
        data['tokens'] = dict(list(data['tokens'].items())[-49:] + [(token, user['id'])])
        return 200, {'token': token, 'record': {'id': user['id'], 'email': user['email']}}
    if method == 'GET' and path == '/api/collections/systems/records':
        user = data['tokens'].get(headers.get('Authorization', ''))
        items = [s for s in data['systems'] if user in s['users']]
        page, per = max(1, int(query.get('page', 1))), min(1000, max(1, int(query.get('perPage', 30))))
        return 200, {'page': page, 'perPage': per, 'totalItems': len(items), 'totalPages': math.ceil(len(items) / per),
                     'items': items[(page - 1) * per:page * per]}
    return 404, {'code': 404, 'message': "The requested resource wasn't found.", 'data': {}}

serve(answer, EXAMPLE)
