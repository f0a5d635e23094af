#!/usr/bin/env bash
# The test command: installs and starts what the tests need, builds, and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/services.sh
MONO_IOMAP=all dotnet test tests/EmailCapture.Tests
