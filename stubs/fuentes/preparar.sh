#!/bin/sh
# Stand-in for the Windows "Segoe UI" font: copies DejaVu Sans (Debian package fonts-dejavu-core)
# into segoe/ beside fonts.conf, which renames them to "Segoe UI" when fontconfig scans them.
# Then run programs with FONTCONFIG_FILE=<this folder>/fonts.conf.
set -e
cd "$(dirname "$0")"
origen=/usr/share/fonts/truetype/dejavu
mkdir -p segoe
for estilo in "" -Bold -Oblique -BoldOblique; do
  cp "$origen/DejaVuSans$estilo.ttf" "segoe/SegoeUI$estilo.ttf"
done
# Building the cache now spares the first start a scan; a read-only cache folder is no error.
FONTCONFIG_FILE="$PWD/fonts.conf" fc-cache segoe || true
