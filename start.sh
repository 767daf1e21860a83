#!/usr/bin/env bash
# Starts DescargaSAT as the ERP Lantero starts it, through the launcher stand-in (stubs/Lantero).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Lantero/Lantero.csproj -nologo -v q
exec mono stubs/Lantero/bin/Debug/net48/Lantero.exe
