#!/usr/bin/env bash
# The one command: installs what a new machine lacks, builds every program into out/ and runs all
# tests under Mono. Exits non-zero when a build or a test fails.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for p in mono-complete librime1 rime-prelude rime-essay rime-data-luna-pinyin gcc; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
dotnet build CalnoZa.sln -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/CalnoZa.Tests.dll -noshadow -parallel none
