#!/usr/bin/env bash
# Builds everything and runs every test. Mono's registry is pointed at a scratch folder for the
# run and removed after.
set -eu
cd "$(dirname "$0")"
export MONO_REGISTRY_PATH="$(mktemp -d)"
trap 'rm -rf "$MONO_REGISTRY_PATH"' EXIT
dotnet build Program.sln
dotnet test Program.sln --no-build
