#!/usr/bin/env bash
# Builds the Sybedor ECR tools, bundles each program with mkbundle into dist/ (beside Communic.cfg,
# CmdMap.xml, the localization and default_data), starts the stand-ins it needs and runs it.
#   ./run.sh build              build and bundle only
#   ./run.sh test               build, start the stand-ins, run all tests
#   ./run.sh meltavio           MeltaVio against the ECR stand-in (CUPS stand-in printer, Xvfb without a display)
#   ./run.sh datecsb ARGS...    Datecsb with these arguments, in dist/
#   ./run.sh server             SybedorServer in the tray (trayer; Xvfb without a display)
set -e
cd "$(dirname "$0")"
dist=$PWD/dist

build() {
  dotnet build Sybedor.sln -c Release -nologo -v q
  mkdir -p "$dist/logs"
  # mkbundle looks for referenced assemblies as .dll: MeltaVio.exe, which Datecsb and SybedorServer use, is offered as MeltaVio.dll
  references=$(mktemp -d)
  cp MeltaVio/bin/Release/net48/MeltaVio.exe "$references/MeltaVio.dll"
  for project in MeltaVio/MeltaVio SybedorBatch/Datecsb SybedorServer/SybedorServer; do
    output=$(dirname "$project")/bin/Release/net48
    program=$(basename "$project")
    rm -f "$dist/$program.exe"
    # the libraries of the output go in by name: the resources name System.Resources.Extensions, no reference does
    mkbundle --simple -o "$dist/$program.exe" "$output/$program.exe" "$output"/*.dll -L "$output" -L "$references" -L /usr/lib/mono/4.5 --deps \
      --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config > /dev/null
  done
  rm -r "$references"
  output=MeltaVio/bin/Release/net48
  cp -r "$output/MeltaVio.exe.config" "$output/CmdMap.xml" "$output/Localization.en.xml" "$output/default_data" "$dist/"
  [ -f "$dist/Communic.cfg" ] || cp "$output/Communic.cfg" "$dist/"
  # the Run key that every Windows has and the settings dialog opens
  mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
}

display() {
  if [ -z "$DISPLAY" ]; then
    export DISPLAY=:99
    pgrep -f "Xvfb :99" > /dev/null || { Xvfb :99 -screen 0 1280x1024x24 > /dev/null 2>&1 & sleep 1; }
    # a window manager activates the windows, as a desktop does
    pgrep -x openbox > /dev/null || { openbox > /dev/null 2>&1 & sleep 1; }
  fi
}

printer() {
  # CUPS with one queue to /dev/null, the stand-in printer for the print preview
  grep -q "^FileDevice Yes" /etc/cups/cups-files.conf || echo "FileDevice Yes" >> /etc/cups/cups-files.conf
  pgrep -x cupsd > /dev/null || { cupsd; sleep 1; }
  lpstat -p Sybedor > /dev/null 2>&1 || lpadmin -p Sybedor -E -v file:///dev/null
  lpadmin -d Sybedor
}

standins() {
  stubs/standins.sh start
  export LD_PRELOAD=$(stubs/standins.sh preload)
}

case "$1" in
  build)
    build
    ;;
  test)
    build
    standins
    trap 'stubs/standins.sh stop' EXIT
    display
    SYBEDOR_DIST=$dist dotnet test tests/Sybedor.Tests.csproj -c Release -nologo
    ;;
  meltavio)
    build
    standins
    display
    printer
    "$dist/MeltaVio.exe"
    ;;
  datecsb)
    shift
    build > /dev/null
    standins
    cd "$dist"
    ./Datecsb.exe "$@"
    ;;
  server)
    build
    standins
    display
    pgrep -x trayer > /dev/null || { trayer --edge top --align right --widthtype pixel --width 100 --height 24 & sleep 1; }
    "$dist/SybedorServer.exe"
    ;;
  *)
    sed -n '2,9p' "$0"
    exit 2
    ;;
esac
