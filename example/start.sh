#!/usr/bin/env bash
# Starts the bank and customer-screen stand-ins, then the example host with the plugin, under Mono.
# The plugin's log goes to example.log.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q FenleTia.slnx
mono stubs/SbpBank/bin/Debug/net48/SbpBank.exe &
trap "kill $!" EXIT
sleep 2
mono example/bin/Debug/net48/Example.exe 2>example.log
