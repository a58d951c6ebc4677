# Stands in for the BravebexDesk API on HTTPS, the calls InfraPilot's BravebexSync makes, each with
# "Authorization: Bearer <cdk_ token>" (401 otherwise) and the {"code": 0, "data": …} envelope:
#   GET /api/v1/address-books/<book>/peers       -> the book's peers [{"id", "rustdesk_id", "alias", "hostname"}]
#   PUT /api/v1/address-books/<book>/peers/<id>  {"alias"} -> that peer renamed (kept in the data file)
# Data file: {"tokens": ["cdk_…"], "books": {"<book>": [peers]}}.
import re
from jsonserver import serve

EXAMPLE = {
    'tokens': ['cdk_test_Bravebex-1'],
    'books': {'12': [
        {'id': 1, 'rustdesk_id': '123456789', 'alias': 'Recepcja PC', 'hostname': 'DESKTOP-REC'},
        {'id': 2, 'rustdesk_id': '987654321', 'alias': '', 'hostname': 'KSIEGOWOSC-01'},
    ]},
}

def answer(method, path, query, headers, body, data):
    auth = headers.get('Authorization', '')
    if not auth.startswith('Bearer cdk_') or auth[7:] not in data['tokens']:
        return 401, {'code': 401, 'message': 'Unauthorized'}
    m = re.fullmatch(r'/api/v1/address-books/(\d+)/peers(?:/(\d+))?', path)
    book = data['books'].get(m.group(1)) if m else None
    if book is None: return 404, {'code': 404, 'message': 'Address book not found'}
    if method == 'GET' and not m.group(2): return 200, {'code': 0, 'data': book}
    peer = next((p for p in book if m.group(2) and p['id'] == int(m.group(2))), None)
    if method == 'PUT' and peer and isinstance((body or {}).get('alias'), str):
        peer['alias'] = body['alias']
        return 200, {'code': 0, 'data': peer}
    return 404, {'code': 404, 'message': 'Peer not found'}

serve(answer, EXAMPLE)
