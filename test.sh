#!/usr/bin/env bash
# Builds the native stand-in, starts the SIP server stand-in, builds the core, the interop and the
# tests, runs the tests (they start the baresip far ends and host the telefon.ki stand-in), stops
# the SIP server.
set -euo pipefail
cd "$(dirname "$0")"
make -s -C stubs/evvinia_sip
kamailio -f stubs/kamailio/kamailio.cfg -DD -E > "${TMPDIR:-/tmp}/bratelin-kamailio.log" 2>&1 &
kamailio_pid=$!
trap 'kill $kamailio_pid 2>/dev/null || true' EXIT
dotnet test tests/BrateLin.Tests
