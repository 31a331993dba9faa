#!/usr/bin/env bash
# Starts Code MWSP with its stand-ins: bash stubs/iniciar.sh [lista.csv|lista.xlsx|proyecto.mwp]
# WHATSAPP_SIN_VINCULAR=1 starts the WhatsApp Web stand-in unlinked (curl -k https://127.0.0.1:8443/vincular links it).
source "$(dirname "$0")/entorno.sh"
mono "$raiz/bin/Multienvios.exe" "$@"
