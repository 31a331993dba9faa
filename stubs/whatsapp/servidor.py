#!/usr/bin/env python3
# Stand-in for WhatsApp Web (https://web.whatsapp.com): not WhatsApp's code or pages. A local HTTPS server
# (self-signed certificate made with openssl at start) with just the page structure the program reads:
# the chat list (#pane-side), the QR page while not linked ([data-ref]) and an open chat at
# /send?phone=N. Each message sent from a chat is appended to the log file (phone, text, file; tab
# separated, one line each). The browser reaches it as web.whatsapp.com through
# WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--host-resolver-rules=MAP web.whatsapp.com:443 127.0.0.1:PORT
# --ignore-certificate-errors".
# Use: servidor.py LOG [--puerto 8443] [--sin-vincular]   (GET /vincular links it)
import argparse, html, http.server, json, os, shutil, signal, ssl, subprocess, tempfile, threading, urllib.parse

ESTILO = """<style>body{margin:0;font:14px sans-serif;display:flex;height:100vh}
#pane-side{width:300px;border-right:1px solid #ddd;overflow:auto}#pane-side div{padding:12px;border-bottom:1px solid #eee}
#main{flex:1;display:flex;flex-direction:column}#messages{flex:1;overflow:auto;padding:8px;background:#efeae2}
#messages div{margin:4px;padding:6px 10px;background:#d9fdd3;border-radius:6px;white-space:pre-wrap;align-self:flex-end}
footer{display:flex;gap:6px;padding:8px;align-items:center}#ed,#caption{flex:1;min-height:24px;white-space:pre-wrap;border:1px solid #ccc;padding:6px;border-radius:8px}
[role=dialog],[role=alertdialog]{position:fixed;left:30%;top:25%;width:40%;background:#fff;border:1px solid #999;padding:16px}
#menu{position:fixed;left:320px;bottom:60px;background:#fff;border:1px solid #ccc}#menu div{padding:8px 16px;cursor:pointer}</style>"""

LISTA = '<aside id="pane-side"><div>Chats</div><div>Ana</div><div>Soporte</div></aside>'

CHAT = """<div id="main"><header>+%(phone)s</header><div id="messages"></div>
<footer><button onclick="menu()"><span data-icon="plus-rounded">+</span></button>
<div id="ed" role="textbox" contenteditable="true" aria-label="Escribe un mensaje"></div>
<button aria-label="Enviar" onclick="enviar(false)"><span data-icon="send">&#10148;</span></button></footer></div>
<input type="file" id="foto" accept="image/*,video/mp4,video/3gpp,video/quicktime" hidden onchange="vista(this)">
<input type="file" id="doc" accept="*" hidden onchange="vista(this)">
<script>
var telefono = %(json)s, archivo = '';
function menu() {
  var m = document.getElementById('menu');
  if (m) { m.remove(); return; }
  m = document.createElement('div'); m.id = 'menu'; m.setAttribute('role', 'application');
  m.innerHTML = '<div role="menuitem" aria-label="Fotos y videos">Fotos y videos</div><div role="menuitem" aria-label="Documento">Documento</div>';
  m.children[0].onclick = function () { m.remove(); document.getElementById('foto').click(); };
  m.children[1].onclick = function () { m.remove(); document.getElementById('doc').click(); };
  document.body.appendChild(m);
}
function vista(input) {
  if (!input.files.length) return;
  archivo = input.files[0].name; input.value = '';
  var d = document.createElement('div'); d.setAttribute('role', 'dialog'); d.id = 'vista';
  d.innerHTML = '<p></p><div id="caption" role="textbox" contenteditable="true" aria-label="Añade un comentario"></div>' +
    '<div role="button" aria-label="Enviar" onclick="enviar(true)">Enviar</div>';
  d.firstChild.textContent = archivo;
  document.body.appendChild(d);
}
function enviar(conArchivo) {
  var caja = document.getElementById(conArchivo ? 'caption' : 'ed'), texto = caja.innerText.replace(/\\n$/, '');
  var nombre = conArchivo ? archivo : '';
  if (!conArchivo && !texto.trim()) return;
  if (conArchivo) document.getElementById('vista').remove(); else caja.innerText = '';
  fetch('/enviado', { method: 'POST', headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ phone: telefono, text: texto, file: nombre }) })
    .then(function (r) { return r.json(); })
    .then(function (r) {
      var m = document.createElement('div'); m.setAttribute('data-id', 'true_' + telefono + '@c.us_' + r.id);
      m.textContent = (nombre ? '[' + nombre + '] ' : '') + texto;
      document.getElementById('messages').appendChild(m);
    });
}
</script>"""

INVALIDO = ('<div id="main"></div><div role="alertdialog">El número de teléfono compartido a través de la dirección URL '
            'no es válido.<button onclick="this.parentNode.remove()">OK</button></div>')

QR = """<div id="main"><h1>Usa WhatsApp en tu computadora</h1><p>Escanea el código QR con tu teléfono.</p>
<div data-ref="2@mwsp-simulado" style="width:160px;height:160px;background:repeating-linear-gradient(45deg,#000 0 8px,#fff 8px 16px)"></div></div>
<script>setInterval(function () { fetch('/estado').then(function (r) { return r.json(); })
  .then(function (e) { if (e.vinculado) location.reload(); }); }, 1000);</script>"""


def pagina(cuerpo):
    return '<!doctype html><html lang="es"><head><meta charset="utf-8"><title>WhatsApp</title>' + ESTILO + '</head><body>' + cuerpo + '</body></html>'


def main():
    parser = argparse.ArgumentParser(description='WhatsApp Web simulado (local)')
    parser.add_argument('registro', help='archivo donde se anota cada mensaje enviado')
    parser.add_argument('--puerto', type=int, default=8443)
    parser.add_argument('--sin-vincular', action='store_true', help='empieza mostrando el QR; GET /vincular lo vincula')
    args = parser.parse_args()
    estado = {'vinculado': not args.sin_vincular, 'mensajes': 0}
    candado = threading.Lock()

    class Manejador(http.server.BaseHTTPRequestHandler):
        def log_message(self, *a):
            pass

        def responder(self, cuerpo, tipo='text/html; charset=utf-8', codigo=200):
            datos = cuerpo.encode('utf-8')
            self.send_response(codigo)
            self.send_header('Content-Type', tipo)
            self.send_header('Content-Length', str(len(datos)))
            self.send_header('Cache-Control', 'no-store')
            self.end_headers()
            self.wfile.write(datos)

        def do_GET(self):
            url = urllib.parse.urlsplit(self.path)
            if url.path == '/vincular':
                estado['vinculado'] = True
                return self.responder('vinculado\n', 'text/plain; charset=utf-8')
            if url.path == '/estado':
                return self.responder(json.dumps({'vinculado': estado['vinculado']}), 'application/json')
            if url.path not in ('/', '/send'):
                return self.responder('No encontrado', 'text/plain; charset=utf-8', 404)
            if not estado['vinculado']:
                return self.responder(pagina(QR))
            if url.path == '/':
                return self.responder(pagina(LISTA + '<div id="main"><p>Selecciona un chat.</p></div>'))
            telefono = ''.join(c for c in urllib.parse.parse_qs(url.query).get('phone', [''])[0] if c.isdigit())
            if len(telefono) < 8:
                return self.responder(pagina(LISTA + INVALIDO))
            self.responder(pagina(LISTA + CHAT % {'phone': html.escape(telefono), 'json': json.dumps(telefono)}))

        def do_POST(self):
            if urllib.parse.urlsplit(self.path).path != '/enviado':
                return self.responder('No encontrado', 'text/plain; charset=utf-8', 404)
            datos = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
            texto = str(datos.get('text', '')).replace('\\', '\\\\').replace('\r', '\\r').replace('\n', '\\n').replace('\t', '\\t')
            with candado:
                estado['mensajes'] += 1
                numero = estado['mensajes']
                with open(args.registro, 'a', encoding='utf-8') as f:
                    f.write('%s\t%s\t%s\n' % (datos.get('phone', ''), texto, str(datos.get('file', '')).replace('\t', ' ')))
            self.responder(json.dumps({'id': numero}), 'application/json')

    def terminar(*_):
        raise KeyboardInterrupt
    signal.signal(signal.SIGTERM, terminar)
    carpeta = tempfile.mkdtemp(prefix='whatsapp-simulado-')
    try:
        certificado, clave = os.path.join(carpeta, 'cert.pem'), os.path.join(carpeta, 'clave.pem')
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', clave, '-out', certificado, '-days', '2',
                        '-subj', '/CN=web.whatsapp.com', '-addext', 'subjectAltName=DNS:web.whatsapp.com'], check=True, capture_output=True)
        contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        contexto.load_cert_chain(certificado, clave)
        servidor = http.server.ThreadingHTTPServer(('127.0.0.1', args.puerto), Manejador)
        servidor.socket = contexto.wrap_socket(servidor.socket, server_side=True)
        print('WhatsApp Web simulado en https://127.0.0.1:%d/ (%s)' % (args.puerto, 'vinculado' if estado['vinculado'] else 'sin vincular'), flush=True)
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        shutil.rmtree(carpeta, ignore_errors=True)


if __name__ == '__main__':
    main()
