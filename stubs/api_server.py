#!/usr/bin/env python3
"""Stand-in for the ClariDoc Pro Django REST back end, which can't be had here.

Python 3 standard library only. It keeps its data in memory, seeded at start from
api_data.json beside it, and serves the endpoints ApiService calls under /api/.
Its licence endpoint (startup/verify/) always refuses: no licence is ever valid here.

    python3 stubs/api_server.py [--port 8000] [--data stubs/api_data.json]
"""
import argparse
import datetime
import json
import os
import re
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ADMINS = ('ADMIN', 'BOSS', 'SUPERADMIN')
CHAMPS = {
    'users': ('id', 'username', 'email', 'first_name', 'last_name', 'role', 'is_active', 'client', 'societe'),
    'machines': ('id', 'nom', 'hardware_id', 'client', 'is_active'),
    'clients': ('id', 'nom', 'code_client', 'statut', 'date_fin_licence', 'max_machines'),
    'fichiers': ('id', 'nom_fichier', 'type_fichier', 'taille_octets', 'statut_upload', 'chemin_ftp', 'created_at'),
    'logs': ('action', 'details', 'nom_fichier', 'type_document', 'utilisateur', 'created_at'),
}


class Erreur(Exception):
    def __init__(self, code, corps):
        super().__init__(code)
        self.code, self.corps = code, corps


class Donnees:
    def __init__(self, chemin):
        with open(chemin, encoding='utf-8') as f:
            self.d = json.load(f)
        self.tokens = {}
        self.verrou = threading.Lock()

    def prochain_id(self, table):
        return max((r['id'] for r in self.d[table]), default=0) + 1

    def client(self, client_id):
        return next((c for c in self.d['clients'] if c['id'] == client_id), None)

    def vue(self, table, r):
        r = dict(r)
        if table == 'users':
            c = self.client(r['client'])
            r['societe'] = c['nom'] if c else None
        if table == 'clients':
            r['statut'] = 'ACTIF' if r['is_active'] else 'INACTIF'
        return {k: r.get(k) for k in CHAMPS[table]}

    def visibles(self, moi, table):
        cle = 'id' if table == 'clients' else 'client'
        return [r for r in self.d[table] if moi['role'] == 'SUPERADMIN' or r.get(cle) == moi['client']]

    def trouver(self, moi, table, ident):
        for r in self.visibles(moi, table):
            if r['id'] == ident:
                return r
        raise Erreur(404, {'detail': 'Introuvable.'})


def maintenant():
    return datetime.datetime.now().replace(microsecond=0).isoformat()


def exiger(moi, roles):
    if moi['role'] not in roles:
        raise Erreur(403, {'detail': "Vous n'avez pas la permission d'effectuer cette action."})


def login(db, moi, corps):
    u = next((u for u in db.d['users'] if u['username'] == corps.get('username')), None)
    if u is None or u['password'] != corps.get('password') or not u['is_active']:
        raise Erreur(401, {'detail': 'Aucun compte actif trouvé avec les identifiants fournis.'})
    token = secrets.token_hex(20)
    db.tokens[token] = u['id']
    c = db.client(u['client'])
    user = {k: u[k] for k in ('id', 'email', 'first_name', 'last_name', 'role', 'client')}
    user['client_nom'] = f"{c['nom']} ({c['code_client']})" if c else ''
    return 200, {'access': token, 'user': user}


def verifier_licence(db, moi, corps):
    if corps.get('code_activation'):
        raise Erreur(403, {'statut': 'CODE_INVALIDE', 'message': "Code d'activation invalide ou déjà utilisé."})
    raise Erreur(403, {'statut': 'MACHINE_INCONNUE', 'message': "Ce poste n'est pas reconnu par le serveur central."})


def lister(table):
    def vue(db, moi, corps):
        return 200, [db.vue(table, r) for r in db.visibles(moi, table)]
    return vue


def creer_utilisateur(db, moi, corps):
    exiger(moi, ADMINS)
    erreurs = {}
    if not corps.get('username'):
        erreurs['username'] = ['Ce champ ne peut être vide.']
    elif any(u['username'] == corps['username'] for u in db.d['users']):
        erreurs['username'] = ['Un utilisateur avec ce nom existe déjà.']
    if not corps.get('password'):
        erreurs['password'] = ['Ce champ ne peut être vide.']
    if erreurs:
        raise Erreur(400, erreurs)
    client = corps.get('client') if moi['role'] == 'SUPERADMIN' else moi['client']
    if client is not None and db.client(client) is None:
        raise Erreur(400, {'client': ['Société inconnue.']})
    u = {'id': db.prochain_id('users'), 'username': corps['username'], 'email': corps.get('email', ''),
         'password': corps['password'], 'first_name': corps.get('first_name', ''), 'last_name': corps.get('last_name', ''),
         'role': (corps.get('role') or 'USER').upper(), 'is_active': True, 'client': client}
    db.d['users'].append(u)
    return 201, db.vue('users', u)


def basculer(table):
    def vue(db, moi, corps, ident):
        exiger(moi, ADMINS)
        r = db.trouver(moi, table, ident)
        r['is_active'] = not r['is_active']
        return 200, db.vue(table, r)
    return vue


def modifier_utilisateur(db, moi, corps, ident):
    exiger(moi, ADMINS)
    u = db.trouver(moi, 'users', ident)
    for k in ('password', 'first_name', 'last_name', 'email'):
        if corps.get(k):
            u[k] = corps[k]
    return 200, db.vue('users', u)


def supprimer_utilisateur(db, moi, corps, ident):
    exiger(moi, ADMINS)
    db.d['users'].remove(db.trouver(moi, 'users', ident))
    return 204, None


def changer_mot_de_passe(db, moi, corps):
    if not corps.get('password'):
        raise Erreur(400, {'password': ['Ce champ ne peut être vide.']})
    moi['password'] = corps['password']
    return 200, {'detail': 'Mot de passe modifié.'}


def lire_config(db, moi, corps):
    return 200, {k: v for k, v in db.d['config'].get(str(moi['client']), {}).items() if k != 'ftp_pass'}


def ecrire_config(db, moi, corps):
    exiger(moi, ADMINS)
    db.d['config'][str(moi['client'])] = {
        'ftp_host': corps.get('sftp_host'), 'ftp_user': corps.get('sftp_user'), 'ftp_pass': corps.get('sftp_pass'),
        'ftp_base_path': corps.get('sftp_path'), 'ftp_fingerprint': corps.get('sftp_fingerprint')}
    return lire_config(db, moi, corps)


def creer_client(db, moi, corps):
    exiger(moi, ('SUPERADMIN',))
    if not corps.get('nom') or not corps.get('code_client'):
        raise Erreur(400, {'nom': ['Le nom et le code société sont requis.']})
    if any(c['code_client'] == corps['code_client'] for c in db.d['clients']):
        raise Erreur(400, {'code_client': ['Ce code société existe déjà.']})
    c = {'id': db.prochain_id('clients'), 'nom': corps['nom'], 'code_client': corps['code_client'],
         'is_active': True, 'date_fin_licence': None, 'max_machines': 1}
    db.d['clients'].append(c)
    return 201, db.vue('clients', c)


def modifier_client(db, moi, corps, ident):
    exiger(moi, ('SUPERADMIN',))
    c = db.trouver(moi, 'clients', ident)
    if 'is_active' in corps:
        c['is_active'] = bool(corps['is_active'])
    return 200, db.vue('clients', c)


def supprimer_client(db, moi, corps, ident):
    exiger(moi, ('SUPERADMIN',))
    db.d['clients'].remove(db.trouver(moi, 'clients', ident))
    for table in ('users', 'machines', 'fichiers', 'logs'):
        db.d[table] = [r for r in db.d[table] if r.get('client') != ident]
    return 204, None


def reinitialiser_postes(db, moi, corps, ident):
    exiger(moi, ('SUPERADMIN',))
    db.trouver(moi, 'clients', ident)
    db.d['machines'] = [m for m in db.d['machines'] if m['client'] != ident]
    return 200, {'detail': 'Postes libérés.'}


def prolonger_licence(db, moi, corps, ident):
    exiger(moi, ('SUPERADMIN',))
    c = db.trouver(moi, 'clients', ident)
    if corps.get('date_expiration'):
        c['date_fin_licence'] = corps['date_expiration']
    if corps.get('max_machines'):
        c['max_machines'] = int(corps['max_machines'])
    return 200, db.vue('clients', c)


def creer_log(db, moi, corps):
    log = {'action': corps.get('action'), 'details': corps.get('details'), 'nom_fichier': corps.get('nom_fichier'),
           'type_document': corps.get('type_document'), 'utilisateur': moi['username'],
           'created_at': maintenant(), 'client': moi['client']}
    db.d['logs'].append(log)
    return 201, db.vue('logs', log)


def creer_fichier(db, moi, corps):
    f = {'id': db.prochain_id('fichiers'), 'nom_fichier': corps.get('nom'), 'type_fichier': corps.get('type_fichier'),
         'taille_octets': corps.get('taille_octets'), 'statut_upload': corps.get('statut'),
         'chemin_ftp': corps.get('chemin_ftp'), 'created_at': maintenant(), 'client': moi['client']}
    db.d['fichiers'].append(f)
    return 201, db.vue('fichiers', f)


ROUTES = [
    ('POST', r'auth/login/', login, False),
    ('POST', r'startup/verify/', verifier_licence, False),
    ('GET', r'users/', lister('users'), True),
    ('POST', r'users/', creer_utilisateur, True),
    ('POST', r'users/change_password/', changer_mot_de_passe, True),
    ('POST', r'users/(\d+)/toggle_active/', basculer('users'), True),
    ('PATCH', r'users/(\d+)/', modifier_utilisateur, True),
    ('DELETE', r'users/(\d+)/', supprimer_utilisateur, True),
    ('GET', r'config/', lire_config, True),
    ('PUT', r'config/', ecrire_config, True),
    ('GET', r'machines/', lister('machines'), True),
    ('POST', r'machines/(\d+)/toggle_active/', basculer('machines'), True),
    ('GET', r'clients/', lister('clients'), True),
    ('POST', r'clients/', creer_client, True),
    ('PATCH', r'clients/(\d+)/', modifier_client, True),
    ('DELETE', r'clients/(\d+)/', supprimer_client, True),
    ('POST', r'clients/(\d+)/reset_machines/', reinitialiser_postes, True),
    ('PATCH', r'licences/(\d+)/', prolonger_licence, True),
    ('GET', r'logs/', lister('logs'), True),
    ('POST', r'logs/', creer_log, True),
    ('GET', r'fichiers/', lister('fichiers'), True),
    ('POST', r'fichiers/', creer_fichier, True),
]


class Gestionnaire(BaseHTTPRequestHandler):
    db = None
    # Persistent connections: under HTTP/1.0, Mono's HttpClient now and then reuses a connection the server has closed
    protocol_version = 'HTTP/1.1'

    def traiter(self, methode):
        try:
            chemin = self.path.split('?')[0]
            if not chemin.startswith('/api/'):
                raise Erreur(404, {'detail': 'Introuvable.'})
            longueur = int(self.headers.get('Content-Length') or 0)
            corps = json.loads(self.rfile.read(longueur) or b'{}') if longueur else {}
            for m, motif, vue, protegee in ROUTES:
                trouve = re.fullmatch(motif, chemin[len('/api/'):])
                if m != methode or not trouve:
                    continue
                with self.db.verrou:
                    moi = self.utilisateur() if protegee else None
                    code, reponse = vue(self.db, moi, corps, *(int(g) for g in trouve.groups()))
                return self.repondre(code, reponse)
            raise Erreur(404, {'detail': 'Introuvable.'})
        except Erreur as e:
            self.repondre(e.code, e.corps)
        except (ValueError, KeyError, TypeError) as e:
            self.repondre(400, {'detail': f'Requête invalide : {e}'})

    def utilisateur(self):
        entete = self.headers.get('Authorization') or ''
        ident = self.db.tokens.get(entete[len('Bearer '):]) if entete.startswith('Bearer ') else None
        moi = next((u for u in self.db.d['users'] if u['id'] == ident and u['is_active']), None)
        if moi is None:
            raise Erreur(401, {'detail': "Informations d'authentification non fournies ou invalides."})
        return moi

    def repondre(self, code, corps):
        donnees = b'' if corps is None else json.dumps(corps, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(donnees)))
        self.end_headers()
        self.wfile.write(donnees)

    def do_GET(self):
        self.traiter('GET')

    def do_POST(self):
        self.traiter('POST')

    def do_PUT(self):
        self.traiter('PUT')

    def do_PATCH(self):
        self.traiter('PATCH')

    def do_DELETE(self):
        self.traiter('DELETE')

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8000)
    parser.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'api_data.json'))
    args = parser.parse_args()
    Gestionnaire.db = Donnees(args.data)
    serveur = ThreadingHTTPServer(('127.0.0.1', args.port), Gestionnaire)
    print(f'API ClariDoc (remplaçant) sur http://127.0.0.1:{args.port}/api', flush=True)
    serveur.serve_forever()


if __name__ == '__main__':
    main()
