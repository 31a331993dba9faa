#!/usr/bin/env bash
# Installs what the build, the program and its stand-ins need on a Debian machine with the .NET SDK.
set -e
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
  mono-complete xvfb xauth chromium fonts-dejavu-core fontconfig imagemagick make gcc libc6-dev openssl
