#!/usr/bin/env bash
# Builds and starts the PayPlug API stand-in (5081), the licence server stand-in (5082) and the store host (5080).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MelveVo.Plugin.Payments.PayPlugPayment.slnx -v q -nologo
dotnet stubs/PayPlugApi/bin/Debug/net10.0/PayPlugApi.dll --urls http://127.0.0.1:5081 &
dotnet stubs/LicenceServer/bin/Debug/net10.0/LicenceServer.dll --urls http://127.0.0.1:5082 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
export PAYPLUG_API_BASE_URL=http://127.0.0.1:5081 PAYPLUG_LICENCE_URL=http://127.0.0.1:5082
cd stubs/NopHost/bin/Debug/net10.0 && dotnet NopHost.dll --urls http://127.0.0.1:5080
