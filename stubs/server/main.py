# Stand-in for the app's own Python server, which is not part of this repository. It offers only
# what the launcher calls: health, the token-protected info and shutdown endpoints, a page titled
# with the launcher's window title, and runtime.json in the data folder once it listens.
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TITLE = "ELYSIUM \u2014 VelteZa"
TOKEN = os.environ.get("ELYSIUM_SESSION_TOKEN", "")
DATA_DIR = os.environ.get("ELYSIUM_DATA_DIR") or os.getcwd()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, content_type="application/json"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        return bool(TOKEN) and self.headers.get("X-Elysium-Token") == TOKEN

    def do_GET(self):
        if self.path == "/api/health":
            self.reply(200, json.dumps({"ok": True, "app": "ELYSIUM"}))
        elif self.path == "/api/system/info":
            if self.authorized():
                self.reply(200, json.dumps({"pid": os.getpid()}))
            else:
                self.reply(403, json.dumps({"error": "forbidden"}))
        elif self.path == "/":
            self.reply(200, "<!doctype html><html><head><meta charset=\"utf-8\"><title>%s</title></head>"
                            "<body><h1>%s</h1></body></html>" % (TITLE, TITLE), "text/html")
        else:
            self.reply(404, json.dumps({"error": "not found"}))

    def do_POST(self):
        if self.path != "/api/system/shutdown":
            return self.reply(404, json.dumps({"error": "not found"}))
        if not self.authorized():
            return self.reply(403, json.dumps({"error": "forbidden"}))
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            body = {}
        if not isinstance(body, dict) or body.get("confirm") != "SHUTDOWN":
            return self.reply(400, json.dumps({"error": "confirm SHUTDOWN required"}))
        self.reply(200, json.dumps({"ok": True}))
        threading.Thread(target=self.server.shutdown).start()


def bind(first_port):
    # The requested port, or the next free one of the 20 after it.
    for port in range(first_port, first_port + 21):
        try:
            return ThreadingHTTPServer(("127.0.0.1", port), Handler)
        except OSError:
            continue
    sys.exit("no free port from %d to %d" % (first_port, first_port + 20))


def main():
    server = bind(int(os.environ.get("ELYSIUM_PORT") or 8765))
    port = server.server_address[1]
    os.makedirs(DATA_DIR, exist_ok=True)
    with open(os.path.join(DATA_DIR, "runtime.json"), "w", encoding="utf-8") as f:
        json.dump({"port": port, "pid": os.getpid()}, f)
    print("listening on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
    server.server_close()
    print("stopped", flush=True)


if __name__ == "__main__":
    main()
