#!/usr/bin/env bash
# The start command: makes sure PostgreSQL (and the local Dovecot) are up, builds, and runs the
# program under Mono from the repository's root, where its EmailCapture/ folder is made.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/services.sh
dotnet build src -c Release -nologo -v q
MONO_IOMAP=all exec mono src/bin/Release/net48/EmailCapture.exe
