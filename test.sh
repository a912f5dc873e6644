#!/usr/bin/env bash
# The test command: installs what is missing on a new machine, builds the three projects and runs
# all the tests (net48, under Mono).
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi

dotnet test tests/TALROTEC.Tests
