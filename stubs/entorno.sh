# Sourced by stubs/iniciar.sh and .ci/probar.sh: prepares what the stand-ins need on this machine.
# Segoe UI font (stubs/fuentes), a display (Xvfb when none is set), the licence-server stand-in
# (stubs/licencias, port 8766, as App.config says) and the WhatsApp Web stand-in (stubs/whatsapp,
# port 8443), which the browser reaches as web.whatsapp.com. The servers stop when the shell exits.
raiz=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
sh "$raiz/stubs/fuentes/preparar.sh"
export FONTCONFIG_FILE="$raiz/stubs/fuentes/fonts.conf"
servidores=""
if [ -z "${DISPLAY:-}" ]; then
  pantalla=57; while [ -e /tmp/.X$pantalla-lock ]; do pantalla=$((pantalla + 1)); done
  Xvfb :$pantalla -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 & servidores="$!"
  export DISPLAY=:$pantalla
fi
export WHATSAPP_REGISTRO=${WHATSAPP_REGISTRO:-$raiz/.Datos/whatsapp-enviados.log}
mkdir -p "$(dirname "$WHATSAPP_REGISTRO")"
python3 "$raiz/stubs/licencias/servidor.py" 8766 >/dev/null 2>&1 & servidores="$servidores $!"
python3 "$raiz/stubs/whatsapp/servidor.py" "$WHATSAPP_REGISTRO" --puerto 8443 ${WHATSAPP_SIN_VINCULAR:+--sin-vincular} >/dev/null 2>&1 & servidores="$servidores $!"
trap 'kill $servidores 2>/dev/null' EXIT
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="--host-resolver-rules=MAP web.whatsapp.com:443 127.0.0.1:8443 --ignore-certificate-errors"
sleep 1
