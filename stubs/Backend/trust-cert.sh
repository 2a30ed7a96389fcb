#!/usr/bin/env bash
# Stand-in support: trusts the backend stand-in's self-signed certificate on this machine, so that
# .NET (the app's wss/https realtime connection) accepts it. Run as root after the stand-in made the
# certificate (it does at start, or with --cert-only).
# Usage: stubs/Backend/trust-cert.sh [/tmp/pelrelor-backend-stub.pem]
set -euo pipefail
pem="${1:-${TMPDIR:-/tmp}/pelrelor-backend-stub.pem}"
# Only the certificate part goes into the trust store, never the key beside it.
openssl x509 -in "$pem" -out /usr/local/share/ca-certificates/pelrelor-backend-stub.crt
update-ca-certificates
