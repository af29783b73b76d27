#!/usr/bin/env bash
# Stand-in desktop session for runs and tests: a private D-Bus session bus with GNOME Keyring
# unlocked, so that secret-tool (the Secret Service) works as on a Linux desktop. Runs "$@" inside it.
set -euo pipefail
exec dbus-run-session -- bash -c 'printf cyvofen | gnome-keyring-daemon --unlock --components=secrets >/dev/null; exec "$@"' _ "$@"
