#!/bin/sh
# Stand-in for Claude's desktop app, which can't be had here: no window, no imitation of the app.
# Installed where Online.ClaudeApp looks for it (see README), it only notes in claude.log beside
# itself that it was started.
echo "started $(date -u +%Y-%m-%dT%H:%M:%SZ)" >> "$(dirname "$0")/claude.log"
