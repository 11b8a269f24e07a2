#!/usr/bin/env bash
# Builds and runs all tests under Mono with HOME and the settings folders in a temporary folder.
set -eu
cd "$(dirname "$0")/.."
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
mkdir -p "$home/tmp"
HOME="$home" XDG_CONFIG_HOME="$home/.config" TMPDIR="$home/tmp" MONO_IOMAP=all dotnet test SignatureAgent.sln "$@"
