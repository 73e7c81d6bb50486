#!/usr/bin/env bash
# Builds every project of the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}"
export MONO_IOMAP=all
# Lets Mono's SerialPort open the pty of the serial stand-in (stubs/serial).
export LD_PRELOAD="$(stubs/serial/serial lib)"
dotnet test CysaVik.slnx "$@"
