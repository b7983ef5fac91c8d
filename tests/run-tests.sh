#!/usr/bin/env bash
# Builds the stand-in backend the tests start, then runs the xunit tests (net48) under Mono with the
# native SQLite library for this machine's architecture.
cd "$(dirname "$0")/.."
case "$(uname -m)" in aarch64|arm64) arch=linux-arm64 ;; *) arch=linux-x64 ;; esac
export LD_LIBRARY_PATH="${NUGET_PACKAGES:-$HOME/.nuget/packages}/sqlitepclraw.lib.e_sqlite3/2.1.11/runtimes/$arch/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all
dotnet build stubs/Backend -c Release -v q -nologo || exit 1
dotnet test tests/TorneTor.Tests/TorneTor.Tests.csproj -c Release "$@"
