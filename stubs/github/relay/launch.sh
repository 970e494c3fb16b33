#!/usr/bin/env bash
# Stand-in of the relay's launcher: the real one starts the stdio relay to the editor's TCP server.
echo "UnityMcpRelay stand-in $(grep '^version' "$(dirname "$0")/pyproject.toml")" >&2
