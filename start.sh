#!/usr/bin/env bash
# Starts MariaDB, the licence-server stand-in (stubs/LicenseServer) on http://127.0.0.1:5090,
# then the web app on http://127.0.0.1:5080
set -euo pipefail
cd "$(dirname "$0")"
bash .ci/db-setup
dotnet build stubs/LicenseServer/LicenseServer.csproj -v q -nologo >/dev/null
dotnet run --no-build --project stubs/LicenseServer --urls http://127.0.0.1:5090 &
trap 'kill $! 2>/dev/null' EXIT
dotnet run --project src/RenreRa.Web --urls http://127.0.0.1:5080
