#!/usr/bin/env bash
# Builds the core, the interop and the tests, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/BrateLin.Tests
