#!/usr/bin/env python3
"""Origem de atualizações de substituição (stand-in) para testar "Ajuda > Procurar atualizações".

Serve em 127.0.0.1 o que uma release publica:
  /manifest.json        manifest próprio   {"version", "notes", "url"}     (UpdateSourceKind = Manifest)
  /releases/latest      release GitHub     {"tag_name", "body", "assets"}  (UpdateSourceKind = GitHubRelease)
  /FinancasPessoais-Setup-<versão>.exe     o "instalador" (bytes de exemplo, não é um programa)

Uso: python3 stubs/update-source.py [--version 0.2.0] [--port 8765]
Não faz parte dos testes; ver README (secção "Atualizações") para apontar app-settings.json aqui.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--version", default="0.2.0", help="versão publicada")
parser.add_argument("--port", type=int, default=8765)
args = parser.parse_args()

base = f"http://127.0.0.1:{args.port}"
installer_name = f"FinancasPessoais-Setup-{args.version}.exe"
installer = b"FinancasPessoais installer stand-in " + args.version.encode() + b"\n" + bytes(256 * 1024)
notes = (f"# Versão {args.version}\n\n## Novidades\n- Backups mais rápidos\n- Correções nos relatórios\n\n"
         "Obrigado por usar o Finanças Pessoais.")
documents = {
    "/manifest.json": {"version": args.version, "notes": notes, "url": f"{base}/{installer_name}"},
    "/releases/latest": {"tag_name": f"v{args.version}", "body": notes,
                         "assets": [{"name": installer_name, "browser_download_url": f"{base}/{installer_name}"}]},
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path in documents:
            body, kind = json.dumps(documents[self.path]).encode(), "application/json"
        elif self.path == "/" + installer_name:
            body, kind = installer, "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


print(f"Origem de atualizações em {base}/manifest.json e {base}/releases/latest (versão {args.version})", flush=True)
ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
