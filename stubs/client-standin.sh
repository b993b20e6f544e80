#!/usr/bin/env bash
# Stand-in for the official WeChat Shop client where it is not installed: Debian's Chromium, headless,
# answering the DevTools protocol on 127.0.0.1:9333 as the client does. It shows no shop pages, so the
# program's client jobs run until they report the shop page missing. Runs until Ctrl+C or SIGTERM.
set -euo pipefail
profile=$(mktemp -d "${TMPDIR:-/tmp}/wxshopbd-standin.XXXXXX")
chromium --headless --remote-debugging-address=127.0.0.1 --remote-debugging-port=9333 --no-sandbox \
  --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update \
  --disable-sync --user-data-dir="$profile" about:blank &
pid=$!
cleanup() { kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; rm -rf "$profile"; }
trap cleanup EXIT
trap 'exit 130' INT TERM
wait "$pid"
