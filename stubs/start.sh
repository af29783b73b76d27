#!/usr/bin/env bash
# Starts Cyvofen against its stand-ins: the provider (stubs/provider, http://127.0.0.1:8781, demo/demo) and the
# licence server (stubs/licence, http://127.0.0.1:8787, always refuses), inside the stand-in desktop session
# (stubs/session.sh). Arguments go to Cyvofen (the first existing file is opened in the player).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/Cyvofen.csproj -nologo -v q
dotnet build stubs/provider -nologo -v q
dotnet build stubs/licence -nologo -v q
export XDG_DATA_HOME="${XDG_DATA_HOME:-$HOME/.local/share}"
mkdir -p "$XDG_DATA_HOME"
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
(cd stubs/provider && dotnet run --no-build -- --port 8781) &
(cd stubs/licence && dotnet run --no-build -- --port 8787) &
for port in 8781 8787; do
  until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.5; done
done
export CYVOFEN_LICENCE_API=http://127.0.0.1:8787
stubs/session.sh src/bin/Debug/net10.0/Cyvofen "$@"
