#!/usr/bin/env bash
# Stand-in for Azure Blob Storage: starts Azurite on 127.0.0.1:10000 in the background (its data in
# stubs/azurite/data, its log in stubs/azurite/azurite.log) unless it already answers there, then
# makes the container finwork.
set -euo pipefail
cd "$(dirname "$0")"
[ -d node_modules ] || npm ci --no-audit --no-fund
answers() { (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; }
if ! answers; then
  nohup npx azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --disableTelemetry --location data \
    < /dev/null > azurite.log 2>&1 &
  for _ in $(seq 100); do answers && break; sleep 0.2; done
fi
node make-container.js
