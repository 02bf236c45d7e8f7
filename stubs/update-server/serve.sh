#!/usr/bin/env bash
# Stand-in for the remote update server that HttpUpdateCheckService reads: serves this folder
# (manifest.json) with python3's http.server, bound to 127.0.0.1 only.
# Usage: bash stubs/update-server/serve.sh [port]    (port 8787 by default)
set -euo pipefail
cd "$(dirname "$0")"
exec python3 -m http.server "${1:-8787}" --bind 127.0.0.1
