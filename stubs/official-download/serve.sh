#!/bin/sh
# Stands in for the game maker's official download page (https://www.roblox.com/download/client?os=win)
# and its setup CDN (setup.rbxcdn.com), which cannot be reached here. It makes a throwaway CA and a
# certificate for both names, trusts the CA on this machine (the system store, and through Debian's
# ca-certificates-mono hook also Mono's), points both names at 127.0.0.1 in /etc/hosts, and serves
# HTTPS on 127.0.0.1:443:
#   GET https://www.roblox.com/download/client?os=win   -> 302 to the installer URL below
#   GET https://setup.rbxcdn.com/version-<id>-Roblox.exe -> a stand-in installer: "MZ" and 64 KiB
#       of bytes derived from the id (not a program; it cannot run anywhere)
#   anything else                                      -> 404
# Needs root. Runs in the foreground; stop it with Ctrl+C. Then undo the hosts lines and the CA.
#
# Usage: stubs/official-download/serve.sh [id]
#        stubs/official-download/serve.sh --undo
#   id  hex build id the download names (default: the first 16 hex digits of the SHA-256 of
#       /bin/sleep, the same default as stubs/client/install-client.sh)
# Prints both URLs, the build id and the SHA-256 of the installer bytes it serves.
set -e
state=/var/lib/versus-official-download
ca=/usr/local/share/ca-certificates/versus-official-download-ca.crt
mark="# versus-official-download stand-in"

unhost() {
  if grep -qF -- "$mark" /etc/hosts; then
    # Rewritten in place (not renamed), since /etc/hosts may be a mount point.
    kept=$(mktemp)
    grep -vF -- "$mark" /etc/hosts >"$kept" || true
    cat "$kept" >/etc/hosts
    rm -f "$kept"
  fi
}
trusted() {
  # With Mono's ca-certificates-mono installed, this also runs its hook
  # /etc/ca-certificates/update.d/mono-keystore, whose cert-sync makes Mono's stores under
  # /usr/share/.mono match the system bundle (adding the CA, or removing it again).
  update-ca-certificates "$@" >/dev/null 2>&1
}

if [ "$1" = "--undo" ]; then
  unhost
  rm -f "$ca"
  # The plain run has Mono's hook take the CA out of its stores; --fresh then drops the links it
  # leaves in /etc/ssl/certs. Java's hook (ca-certificates-java) does not remove it, so keytool does.
  trusted
  trusted --fresh
  if command -v keytool >/dev/null; then
    keytool -delete -cacerts -storepass changeit -alias debian:versus-official-download-ca.pem >/dev/null 2>&1 || true
  fi
  rm -rf "$state"
  echo "removed the hosts lines and the stand-in CA"
  exit 0
fi

id=${1:-$(sha256sum /bin/sleep | cut -c1-16)}
case "$id" in
  *[!0-9a-fA-F]*|"") echo "id must be hexadecimal: $id" >&2; exit 2 ;;
esac

mkdir -p "$state"
cd "$state"
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt \
    -subj "/CN=Versus official-download stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
printf '%s\n' "subjectAltName=DNS:www.roblox.com,DNS:setup.rbxcdn.com" "basicConstraints=CA:FALSE" \
  "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth" >server.ext
openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=www.roblox.com" 2>/dev/null
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 365 \
  -extfile server.ext -out server.crt 2>/dev/null
if ! cmp -s ca.crt "$ca"; then cp ca.crt "$ca"; trusted; fi

unhost
echo "127.0.0.1 www.roblox.com setup.rbxcdn.com $mark" >>/etc/hosts

exec python3 - "$state" "$id" "$0" <<'EOF'
import hashlib, http.server, ssl, sys
state, build, script = sys.argv[1:4]
page = "/download/client?os=win"
path = "/version-%s-Roblox.exe" % build
installer = b"MZ" + hashlib.shake_256(build.encode()).digest(64 * 1024 - 2)

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        if host == "www.roblox.com" and self.path == page:
            self.answer(302, b"", [("Location", "https://setup.rbxcdn.com" + path)])
        elif host == "setup.rbxcdn.com" and self.path == path:
            self.answer(200, installer, [("Content-Type", "application/octet-stream")])
        else:
            self.answer(404, b"not found\n", [("Content-Type", "text/plain")])
    def log_request(self, code="-", size="-"):
        host = getattr(self, "headers", None) and self.headers.get("Host")
        self.log_message('"%s" %s (Host %s)', self.requestline, getattr(code, "value", code), host or "-")
    def answer(self, code, body, headers):
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(state + "/server.crt", state + "/server.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving https://www.roblox.com" + page + " -> 302")
print("serving https://setup.rbxcdn.com" + path)
print("build   version-" + build)
print("sha256  %s  (%d bytes)" % (hashlib.sha256(installer).hexdigest(), len(installer)))
print("stop with Ctrl+C, then undo with: " + script + " --undo", flush=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
EOF
