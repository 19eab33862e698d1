#!/usr/bin/env bash
# ClariDoc Pro sous Linux (Mono, Xvfb) :
#   ./claridoc.sh test    installe ce qui manque, compile et lance les tests (ils démarrent eux-mêmes leurs serveurs)
#   ./claridoc.sh start   démarre le remplaçant de l'API, le serveur FTP et le programme
set -euo pipefail
cd "$(dirname "$0")"

installer() {
    local paquets="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-microsoft-csharp4.0-cil
        libmono-system-net-http4.0-cil libmono-system-runtime-serialization4.0-cil libmono-system-xml-linq4.0-cil
        libmono-system-numerics4.0-cil libmono-system-transactions4.0-cil libsqlite3-0 xvfb xauth
        python3-pyftpdlib python3-openssl tesseract-ocr tesseract-ocr-eng fonts-dejavu-core"
    local manquants
    manquants=$(for p in $paquets; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
    if [ -n "$manquants" ]; then
        local sudo=""
        [ "$(id -u)" = 0 ] || sudo=sudo
        $sudo apt-get update -qq
        DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq --no-install-recommends $manquants
    fi
}

case "${1:-}" in
    test)
        installer
        xvfb-run -a dotnet test tests/ClariDocPro.Tests
        ;;
    start)
        installer
        dotnet build src/ClariDocPro.csproj
        mkdir -p .ftp_data
        python3 stubs/api_server.py --port 8000 &
        api=$!
        # Réglages locaux par défaut du programme : 127.0.0.1:21, utilisateur claridoc_ftp
        /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -u claridoc_ftp -P "${FTP_PASSWORD:-claridoc}" -d .ftp_data -w &
        ftp=$!
        trap 'kill $api $ftp' EXIT
        sleep 1
        cd src/bin/Debug/net48
        if [ -n "${DISPLAY:-}" ]; then mono ClariDocPro.exe; else xvfb-run -a mono ClariDocPro.exe; fi
        ;;
    *)
        echo "usage: $0 test|start" >&2
        exit 2
        ;;
esac
