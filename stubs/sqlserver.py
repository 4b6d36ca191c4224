# Stand-in for Microsoft SQL Server: just enough TDS for the program's SqlClient; each database is an SQLite file <name>.db.
# Usage: python3 stubs/sqlserver.py DATA_FOLDER USER PASSWORD [PORT]
import os, re, socketserver, sqlite3, struct, sys

DANE, UZYTKOWNIK, HASLO = sys.argv[1:4]
PORT = int(sys.argv[4]) if len(sys.argv) > 4 else 1433
COLLATION = bytes.fromhex('0904d00034')


def plik(baza):
    return os.path.join(DANE, baza + '.db')


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(typ, dane):
    return bytes([typ]) + struct.pack('<H', len(dane)) + dane


def envchange(typ, nowa, stara=b'\0'):
    return token(0xE3, bytes([typ]) + nowa + stara)


def done(ile=None, typ=0xFD, blad=False):
    return bytes([typ]) + struct.pack('<HHQ', (0x10 if ile is not None else 0) | (2 if blad else 0), 0, ile or 0)


def error(numer, tekst, klasa=16):
    return token(0xAA, struct.pack('<iBBH', numer, 1, klasa, len(tekst)) + tekst.encode('utf-16-le')
                 + b_varchar('sqlserver.py') + b'\0' + struct.pack('<i', 1)) + done(blad=True)


class Polaczenie(socketserver.BaseRequestHandler):
    def czytaj(self, n):
        dane = b''
        while len(dane) < n:
            kawalek = self.request.recv(n - len(dane))
            if not kawalek:
                raise EOFError
            dane += kawalek
        return dane

    def wiadomosc(self):
        dane = b''
        while True:
            typ, status, dlugosc = struct.unpack('>BBH', self.czytaj(4))
            self.czytaj(4)
            dane += self.czytaj(dlugosc - 8)
            if status & 1:
                return typ, dane

    def wyslij(self, dane):
        rozmiar = self.pakiet - 8
        for i in range(0, max(len(dane), 1), rozmiar):
            kawalek = dane[i:i + rozmiar]
            ostatni = i + rozmiar >= len(dane)
            self.request.sendall(struct.pack('>BBHHBB', 4, ostatni, len(kawalek) + 8, 0, i // rozmiar + 1, 0) + kawalek)

    def handle(self):
        self.pakiet, self.baza = 4096, None
        try:
            while True:
                typ, dane = self.wiadomosc()
                odpowiedz = {0x12: self.prelogin, 0x10: self.login, 0x01: self.zapytanie, 0x03: self.rpc}.get(typ)
                if odpowiedz:
                    self.wyslij(odpowiedz(dane))
        except (EOFError, ConnectionError):
            pass

    def prelogin(self, dane):
        # VERSION and ENCRYPTION (2 = NOT_SUP), so the session stays in clear text.
        return bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF]) + bytes([16, 0, 0, 0, 0, 0, 2])

    def login(self, dane):
        def pole(offset, haslo=False):
            poczatek, ile = struct.unpack_from('<HH', dane, offset)
            bajty = dane[poczatek:poczatek + 2 * ile]
            if haslo:
                bajty = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in bajty)
            return bajty.decode('utf-16-le')
        self.pakiet = struct.unpack_from('<I', dane, 8)[0]
        uzytkownik, baza = pole(40), pole(68) or 'master'
        if (uzytkownik, pole(44, True)) != (UZYTKOWNIK, HASLO):
            return error(18456, "Login failed for user '%s'." % uzytkownik, 14)
        if not os.path.exists(plik(baza)):
            return error(4060, 'Cannot open database "%s" requested by the login. The login failed.' % baza, 11)
        self.baza = baza
        return (envchange(1, b_varchar(baza)) + envchange(7, bytes([5]) + COLLATION)
                + token(0xAD, bytes([1, 0x74, 0, 0, 4]) + b_varchar('sqlserver.py') + bytes(4))
                + envchange(4, b_varchar(str(self.pakiet))) + done())

    def zapytanie(self, dane):
        sql = dane[struct.unpack_from('<I', dane)[0]:].decode('utf-16-le')
        use = re.fullmatch(r'\s*use\s+\[?([^\]]+?)\]?\s*;?\s*', sql, re.I)
        if use:
            if not os.path.exists(plik(use.group(1))):
                return error(911, "Database '%s' does not exist." % use.group(1))
            self.baza = use.group(1)
            return envchange(1, b_varchar(self.baza)) + done()
        db = sqlite3.connect(plik(self.baza))
        try:
            db.execute("attach ':memory:' as sys")
            db.execute('create table sys.databases(name, database_id)')
            bazy = sorted(n[:-3] for n in os.listdir(DANE) if n.endswith('.db'))
            db.executemany('insert into sys.databases values (?, ?)', [(n, i + 1) for i, n in enumerate(bazy)])
            kursor = db.execute(sql)
            wiersze = kursor.fetchall()
            db.commit()
        except sqlite3.Error as ex:
            return error(102, str(ex))
        finally:
            db.close()
        if not kursor.description:
            return done(kursor.rowcount)
        odpowiedz = bytes([0x81]) + struct.pack('<H', len(kursor.description))
        for kolumna in kursor.description:
            odpowiedz += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + b_varchar(kolumna[0])
        for wiersz in wiersze:
            odpowiedz += bytes([0xD1])
            for wartosc in wiersz:
                tekst = None if wartosc is None else str(wartosc).encode('utf-16-le')
                odpowiedz += b'\xff\xff' if tekst is None else struct.pack('<H', len(tekst)) + tekst
        return odpowiedz + done(len(wiersze))

    def rpc(self, dane):
        i = struct.unpack_from('<I', dane)[0] + 6  # ALL_HEADERS, proc id FFFF 0A00 (sp_executesql), flags
        parametry = {}  # the first two, without names, are sp_executesql's statement and declarations
        while i < len(dane):
            nazwa = dane[i + 1:i + 1 + 2 * dane[i]].decode('utf-16-le')
            i += 1 + 2 * dane[i] + 1
            maks = struct.unpack_from('<xH', dane, i)[0]  # only NVARCHAR (E7) comes here
            i += 8
            if maks == 0xFFFF:
                wartosc, i = b'', i + 8
                while True:
                    ile = struct.unpack_from('<I', dane, i)[0]
                    wartosc, i = wartosc + dane[i + 4:i + 4 + ile], i + 4 + ile
                    if not ile:
                        break
            else:
                ile = struct.unpack_from('<H', dane, i)[0]
                wartosc, i = dane[i + 2:i + 2 + ile], i + 2 + ile
            parametry[nazwa or len(parametry)] = wartosc.decode('utf-16-le')
        kopia = re.match(r'\s*backup\s+database\s+(\S+)\s+to\s+disk\s*=\s*(\S+)\s+with\s+format', parametry.get(0, ''), re.I)
        if not kopia:
            return error(102, 'Only backup database ... to disk=... with format is served here.')
        baza, cel = (parametry.get(n) or re.sub(r"^N?'(.*)'$|^\[(.*)\]$", r'\1\2', n) for n in kopia.groups())
        if not os.path.exists(plik(baza)):
            return error(911, "Database '%s' does not exist." % baza)
        cel = cel.replace('\\', '/')
        if os.path.exists(cel):
            os.remove(cel)
        zrodlo, kopia = sqlite3.connect(plik(baza)), sqlite3.connect(cel)
        zrodlo.backup(kopia)
        zrodlo.close(), kopia.close()
        return done(typ=0xFE)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', PORT), Polaczenie).serve_forever()
