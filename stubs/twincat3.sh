#!/usr/bin/env bash
# Stand-in TwinCAT 3.1 installation (TwinCAT is a host program and is not rebuilt here).
# Usage: stubs/twincat3.sh DIR
# Makes Mono's registry in DIR/registry with the keys that TcInstallationInfo reads (InstallDir = DIR/TwinCAT/3.1)
# and puts the stand-in RepTool.exe (stubs/RepTool) into DIR/TwinCAT/3.1/Components/Plc/Common.
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd)
stubs=$(cd "$(dirname "$0")" && pwd)

key="$dir/registry/LocalMachine/software/beckhoff/twincat3"
mkdir -p "$key/3.1" "$dir/TwinCAT/3.1/Components/Plc/Common"
echo '<values><value name="CurrentVersion" type="string">3.1</value></values>' > "$key/values.xml"
echo "<values><value name=\"InstallDir\" type=\"string\">$dir/TwinCAT/3.1</value></values>" > "$key/3.1/values.xml"

dotnet build "$stubs/RepTool/RepTool.csproj" -nologo -v q -o "$dir/reptool-build" >&2
cp "$dir/reptool-build/RepTool.exe" "$dir/TwinCAT/3.1/Components/Plc/Common/RepTool.exe"

echo "export MONO_REGISTRY_PATH=$dir/registry MONO_IOMAP=all"
