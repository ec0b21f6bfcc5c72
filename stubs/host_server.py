#!/usr/bin/env python3
"""Stand-in for the HTTP hosts the two programs talk to, on loopback: the live-results server
(SyveVio's DataSource=Server), the weather service (--weather-url), the tracking service
(MelreVio --tracking-pdf) and the live site's API (MelreVio's ApiUrl). Not those services: it
serves the files of a data folder and takes uploads and public messages into an output folder.

    python3 stubs/host_server.py --data stubs/data --out /tmp/host-out --token <token>
        --slug <page name> --activation-code <code> [--port 8080] [--api-path /api.php]

- GET of any other path answers the file under the data folder, read again at every request.
- GET .../api/official-results answers {"folders": [...]}, POST .../api/official-results/upload
  takes the JSON upload; both answer 401 without "Authorization: Bearer <token>".
- The API path takes action=officialResultsFolders, officialResultsUpload (multipart) and
  publicMessage (form fields), and answers 403 to another page name or activation code.

The folder list starts from official-folders.json in the data folder and, once an upload names a
new folder, is kept in folders.json in the output folder. Each upload goes to uploads/<n>/ there:
the PDF (refused unless it starts with %PDF), the signature PNG and fields.json with the other
fields. The public message shown is kept in public-message.json; an empty message removes it.
"""
import argparse
import base64
import json
import re
import threading
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qsl, urlsplit


def safe_name(name, fallback):
    name = re.sub(r"[^\w.\- ]", "_", Path(name or "").name).strip(" .")
    return name or fallback


class HostHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        query = dict(parse_qsl(url.query))
        options = self.server.options
        if url.path.endswith("/api/official-results") or url.path.endswith("/api/official-results/upload"):
            if self.headers.get("Authorization", "") != f"Bearer {options.token}":
                return self.reply(401, {"error": "invalid token"})
            if url.path.endswith("/upload") and method == "POST":
                payload = json.loads(self.read_body() or b"{}")
                files = {
                    "pdf": (payload.get("pdfFileName"), base64.b64decode(payload.get("pdfBase64") or "")),
                    "signature": (payload.get("signatureFileName"), base64.b64decode(payload.get("signatureBase64") or "")),
                }
                fields = {key: value for key, value in payload.items() if not key.endswith("Base64")}
                return self.take_upload(fields, files)
            return self.reply(200, {"folders": self.server.folders})
        if url.path == options.api_path:
            fields, files = self.read_form()
            credentials = {**query, **fields}
            slug = credentials.get("slug") or self.headers.get("X-Peldevik-Slug", "")
            code = credentials.get("activationCode") or self.headers.get("X-Peldevik-Activation", "")
            if (slug, code) != (options.slug, options.activation_code):
                return self.reply(403, {"error": "invalid page name or activation code"})
            action = query.get("action", "")
            if action == "officialResultsFolders":
                return self.reply(200, {"folders": self.server.folders})
            if action == "officialResultsUpload" and method == "POST":
                return self.take_upload(fields, files)
            if action == "publicMessage" and method == "POST":
                return self.take_public_message(fields)
            return self.reply(400, {"error": "unknown action"})
        data = Path(options.data).resolve()
        path = (data / url.path.lstrip("/")).resolve()
        if method != "GET" or data not in path.parents or not path.is_file():
            return self.reply(404, {"error": "not found"})
        body = path.read_bytes()
        content_type = "application/json" if path.suffix == ".json" else "application/octet-stream"
        self.send(200, body, content_type)

    def read_body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def read_form(self):
        content_type = self.headers.get("Content-Type", "")
        body = self.read_body()
        if content_type.startswith("application/x-www-form-urlencoded"):
            return dict(parse_qsl(body.decode("utf-8"), keep_blank_values=True)), {}
        fields, files = {}, {}
        if content_type.startswith("multipart/form-data"):
            message = BytesParser(policy=HTTP).parsebytes(f"Content-Type: {content_type}\r\n\r\n".encode() + body)
            for part in message.iter_parts():
                name = part.get_param("name", header="content-disposition")
                data = part.get_payload(decode=True) or b""
                if part.get_filename() is None:
                    fields[name] = data.decode("utf-8")
                else:
                    files[name.removesuffix("File")] = (part.get_filename(), data)
        return fields, files

    def take_upload(self, fields, files):
        pdf_name, pdf = files.get("pdf", ("", b""))
        if not pdf.startswith(b"%PDF"):
            return self.reply(400, {"error": "the file is not a PDF"})
        with self.server.lock:
            folder_id = self.server.add_folder(fields)
            uploads = Path(self.server.options.out) / "uploads"
            uploads.mkdir(parents=True, exist_ok=True)
            target = uploads / f"{len(list(uploads.iterdir())) + 1:04d}"
            target.mkdir()
        (target / safe_name(pdf_name, "resultats.pdf")).write_bytes(pdf)
        signature_name, signature = files.get("signature", ("", b""))
        if signature:
            (target / safe_name(signature_name, "signature.png")).write_bytes(signature)
        fields = {key: value for key, value in fields.items() if key not in ("slug", "activationCode")}
        (target / "fields.json").write_text(json.dumps({**fields, "folderId": folder_id}, ensure_ascii=False, indent=2), encoding="utf-8")
        self.reply(200, {"ok": True, "folderId": folder_id})

    def take_public_message(self, fields):
        path = Path(self.server.options.out) / "public-message.json"
        if fields.get("message", "").strip():
            message = {"title": fields.get("title", ""), "message": fields["message"], "urgent": fields.get("urgent") == "1"}
            path.write_text(json.dumps(message, ensure_ascii=False, indent=2), encoding="utf-8")
        else:
            path.unlink(missing_ok=True)
        self.reply(200, {"ok": True})

    def reply(self, status, payload):
        self.send(status, json.dumps(payload, ensure_ascii=False).encode("utf-8"), "application/json")

    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class HostServer(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, options):
        super().__init__(("127.0.0.1", options.port), HostHandler)
        self.options = options
        self.lock = threading.Lock()
        self.folders_path = Path(options.out) / "folders.json"
        source = self.folders_path if self.folders_path.exists() else Path(options.data) / "official-folders.json"
        self.folders = json.loads(source.read_text(encoding="utf-8"))["folders"] if source.exists() else []

    def add_folder(self, fields):
        """Returns the id of the folder the upload names, adding it to the list when it is new."""
        name = (fields.get("folderName") or "").strip()
        for folder in self.folders:
            if folder["id"] == fields.get("folderId") or (not fields.get("folderId") and folder["folderName"].lower() == name.lower()):
                return folder["id"]
        folder_id = fields.get("folderId") or f"folder-{len(self.folders) + 1}"
        self.folders.append({"id": folder_id, "folderName": name or folder_id, "venueName": fields.get("venueName", "")})
        self.folders_path.write_text(json.dumps({"folders": self.folders}, ensure_ascii=False, indent=2), encoding="utf-8")
        return folder_id


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--data", required=True)
    parser.add_argument("--out", required=True)
    parser.add_argument("--token", required=True)
    parser.add_argument("--slug", required=True)
    parser.add_argument("--activation-code", required=True)
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--api-path", default="/api.php")
    options = parser.parse_args()
    Path(options.out).mkdir(parents=True, exist_ok=True)
    with HostServer(options) as server:
        print(f"Host stand-in on http://127.0.0.1:{options.port}/, API at {options.api_path}", flush=True)
        server.serve_forever()
