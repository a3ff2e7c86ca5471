#!/usr/bin/env python3
"""Stands in for the outside servers a run talks to, on http://127.0.0.1:<port>/ (port: the first
argument, else 8480). Standard library only.

- The licence server (settings "lisans_adres", e.g. http://127.0.0.1:8480/lisans/):
  it always refuses and never sends a signed answer: any POST answers 403 {"hata": ...}, and
  "parola.php" in any folder answers 403 {"gonderildi": false, "hata": ...}.
- The trial-report address (settings "deneme_adres", e.g. http://127.0.0.1:8480/deneme/): each POST
  body is appended as one JSON line {"zaman", "yol", "govde"} to $EVLEBEX_DURUM/deneme.jsonl
  and answered 200 {"alindi": true}.
"""
import json, os, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

durum = os.environ.get("EVLEBEX_DURUM") or sys.exit("EVLEBEX_DURUM is not set")
os.makedirs(durum, exist_ok=True)


class Sunucu(BaseHTTPRequestHandler):
    def govde(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        parcalar = []
        while (boy := int(self.rfile.readline().split(b";")[0], 16)):
            parcalar.append(self.rfile.read(boy))
            self.rfile.readline()
        self.rfile.readline()
        return b"".join(parcalar)

    def cevap(self, kod, veri):
        ham = json.dumps(veri, ensure_ascii=False).encode()
        self.send_response(kod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(ham)))
        self.end_headers()
        self.wfile.write(ham)

    def do_POST(self):
        govde = self.govde().decode("utf-8", "replace")
        yol = self.path.split("?")[0]
        if yol.startswith("/deneme"):
            with open(os.path.join(durum, "deneme.jsonl"), "a", encoding="utf-8") as f:
                f.write(json.dumps({"zaman": time.strftime("%Y-%m-%dT%H:%M:%S"), "yol": self.path,
                                    "govde": govde}, ensure_ascii=False) + "\n")
            self.cevap(200, {"alindi": True})
        elif yol.endswith("/parola.php"):
            self.cevap(403, {"gonderildi": False,
                             "hata": "Lisans sunucusu istegi reddetti: bu lisans taninmiyor."})
        else:
            self.cevap(403, {"hata": "Lisans sunucusu istegi reddetti: bu lisans taninmiyor."})


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8480),
                    Sunucu).serve_forever()
