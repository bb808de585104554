#!/usr/bin/env python3
# STAND-IN for the licence server, a host that can't be had here. It always refuses:
# every "giris" gets tamam false with a message, "bilgi" answers that there is no valid
# licence, "cikis" answers tamam true. Usage: lisans-sunucusu.py [PORT] (default 8790).
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Isleyici(BaseHTTPRequestHandler):
    def do_POST(self):
        uzunluk = int(self.headers.get("Content-Length") or 0)
        try:
            govde = json.loads(self.rfile.read(uzunluk) or b"{}")
        except ValueError:
            return self.yanitla(400, {"tamam": False, "mesaj": "Geçersiz istek."})
        if self.path == "/giris":
            if not govde.get("kullanici") or not govde.get("sifre"):
                return self.yanitla(200, {"tamam": False, "mesaj": "Kullanıcı adı ve parola gerekli."})
            return self.yanitla(200, {"tamam": False, "mesaj": "%s için geçerli lisans yok." % govde["kullanici"]})
        if self.path == "/bilgi":
            return self.yanitla(200, {"tamam": False, "mesaj": "Geçerli lisans yok."})
        if self.path == "/cikis":
            return self.yanitla(200, {"tamam": True})
        self.yanitla(404, {"tamam": False, "mesaj": "Bilinmeyen uç."})

    def yanitla(self, durum, nesne):
        veri = json.dumps(nesne, ensure_ascii=False).encode("utf-8")
        self.send_response(durum)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(veri)))
        self.end_headers()
        self.wfile.write(veri)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8790
    ThreadingHTTPServer(("127.0.0.1", port), Isleyici).serve_forever()
